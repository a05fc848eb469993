// Stand-ins for the phone's devices behind Mono.Android: the Bluetooth radio (Android.Bluetooth) and
// the SMS sender (Android.Telephony). A test or example sets their state; what is sent is recorded.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Android.Content;

namespace Android.Bluetooth
{
    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    public class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

        /// <summary>
        /// The phone's radio; null when it has none.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; set; }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// The devices a scan finds.
        /// </summary>
        public List<BluetoothDevice> DevicesInRange { get; } = new List<BluetoothDevice>();

        /// <summary>
        /// Broadcasts each device in range as found, then the end of the scan.
        /// </summary>
        public bool StartDiscovery()
        {
            if (!IsEnabled)
            {
                return false;
            }
            foreach (var device in DevicesInRange.ToArray())
            {
                Context.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, device));
            }
            Context.Broadcast(new Intent(ActionDiscoveryFinished));
            return true;
        }
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        public BluetoothDevice(string name, string address, Bond bondState)
        {
            Name = name;
            Address = address;
            BondState = bondState;
        }

        public string Name { get; set; }
        public string Address { get; private set; }
        public Bond BondState { get; set; }

        // As on the platform, two device objects are equal when their addresses are.
        public override bool Equals(object o) => o is BluetoothDevice d && d.Address == Address;
        public override int GetHashCode() => Address.GetHashCode();
    }

    public class BluetoothSocket
    {
        public bool IsConnected { get; private set; } = true;

        public void Close()
        {
            IsConnected = false;
        }
    }
}

namespace Android.Telephony
{
    public class SmsManager
    {
        public static SmsManager Default { get; } = new SmsManager();

        /// <summary>
        /// Messages sent, oldest first: destination, service centre, text.
        /// </summary>
        public ConcurrentQueue<Tuple<string, string, string>> Sent { get; } = new ConcurrentQueue<Tuple<string, string, string>>();

        /// <summary>
        /// The parts of a text: one up to 160 characters, else parts of 153, as for plain GSM text.
        /// </summary>
        public IList<string> DivideMessage(string text)
        {
            var parts = new List<string>();
            int size = text.Length <= 160 ? 160 : 153;
            for (int i = 0; i < text.Length; i += size)
                parts.Add(text.Substring(i, Math.Min(size, text.Length - i)));
            return parts;
        }

        /// <summary>
        /// Records one message, its parts joined as the receiving phone shows them.
        /// </summary>
        public void SendMultipartTextMessage(string destinationAddress, string scAddress, IList<string> parts, IList<Android.App.PendingIntent> sentIntents, IList<Android.App.PendingIntent> deliveryIntents)
        {
            Sent.Enqueue(Tuple.Create(destinationAddress, scAddress, string.Concat(parts)));
        }
    }
}
