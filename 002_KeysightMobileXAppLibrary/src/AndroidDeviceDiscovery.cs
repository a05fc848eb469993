using System;
using System.Collections.Concurrent;

namespace Keysight.MobileX.AppLibrary
{
    public class AndroidDeviceDiscovery : DeviceDiscovery
    {
        public Android.App.Activity MainActivity { set { _mainActivity = value; } }
        Android.App.Activity _mainActivity;

        int isClosedIL = 1;
        readonly object Lock = new object ();
        readonly ConcurrentDictionary<string, Android.Bluetooth.BluetoothDevice> _btDevices = new ConcurrentDictionary<string, Android.Bluetooth.BluetoothDevice> ();

        internal AndroidDeviceDiscovery ()
        {
            receiveBtEvents = new MyDiscoveryReceiver (this);
        }

        MyDiscoveryReceiver receiveBtEvents;

        bool _scanInProgress;
        Action _scanCompleteAction;

        /// <summary>
        /// The completion callback is taken and cleared under the lock, so it runs at most once per
        /// scan, and it runs outside the lock.
        /// </summary>
        void ScanComplete ()
        {
            Action callback;
            lock (Lock)
            {
                _scanInProgress = false;
                callback = _scanCompleteAction;
                _scanCompleteAction = null;
            }
            if (callback != null)
            {
                callback ();
            }
        }

        /// <summary>
        /// Starts the radio's discovery: found devices come through DevicesDiscovered, and
        /// onComplete runs when the radio reports the end of the scan, or at once when the radio
        /// can't start one. Needs MainActivity.
        /// </summary>
        public void StartScan (Action onComplete)
        {
            lock (Lock)
            {
                _scanCompleteAction = onComplete;
                _scanInProgress = true;
                if (isClosedIL == 1)
                {
                    isClosedIL = 0;
                    _mainActivity.RegisterReceiver (receiveBtEvents, new Android.Content.IntentFilter (Android.Bluetooth.BluetoothDevice.ActionFound));
                    _mainActivity.RegisterReceiver (receiveBtEvents, new Android.Content.IntentFilter (Android.Bluetooth.BluetoothAdapter.ActionDiscoveryFinished));
                }
            }
            if (!Android.Bluetooth.BluetoothAdapter.DefaultAdapter.StartDiscovery ())
            {
                ScanComplete ();
            }
        }

        /// <summary>
        /// Only devices whose name contains "Agilent" or "Keysight" are reported; unnamed devices
        /// are dropped after one retry.
        /// </summary>
        internal void FireNewDevice (Android.Bluetooth.BluetoothDevice btDev)
        {
            if (btDev == null)
            {
                return;
            }
            if (btDev.Name == null)
            {
                // Sometimes the Name is null on the first discovery of a device
                // Wait a bit, then request the properties again
                System.Threading.Thread.Sleep (100);
            }
            var name = btDev.Name;
            if (name == null)
            {
                return;
            }
            if (name.Contains("Agilent") || name.Contains("Keysight"))
            {
                Device existingDev;
                // Each broadcast carries a new Java device object; one equal to the known device
                // (the platform compares addresses) is a repeat and is ignored, so a rescan keeps
                // the known device and its connection.
                if (AllDevices.TryGetValue(btDev.Address, out existingDev))
                {
                    var existingAndroidDev = existingDev as AndroidDevice;
                    if (existingAndroidDev != null)
                    {
                        if (existingAndroidDev.AndroidDev.Equals(btDev))
                            return;
                        existingDev.Close();
                    }
                }
                Console.WriteLine("Device = " + name);
                OnDevicesDiscovered(new AndroidDevice(btDev));
            }
        }

        // This is for discovery of Bluetooth stuff
        class MyDiscoveryReceiver : Android.Content.BroadcastReceiver
        {
            AndroidDeviceDiscovery parent;

            public MyDiscoveryReceiver (AndroidDeviceDiscovery from)
            {
                parent = from;
            }

            public override void OnReceive (Android.Content.Context context, Android.Content.Intent intent)
            {
                // Broadcasts are ignored while isClosedIL is 1, which is its starting value.
                if (parent.isClosedIL == 1 || intent == null)
                {
                    return;
                }
                string action = intent.Action;
                if (action == null)
                {
                    return;
                }
                switch (action)
                {
                    case Android.Bluetooth.BluetoothDevice.ActionFound:
                        {
                            // Discovery has found a device. Get the BluetoothDevice
                            // object and its info from the Intent.
                            Android.Bluetooth.BluetoothDevice device = (Android.Bluetooth.BluetoothDevice)intent
                                .GetParcelableExtra (Android.Bluetooth.BluetoothDevice.ExtraDevice);
                            parent.FireNewDevice (device);
                            break;
                        }
                    case Android.Bluetooth.BluetoothAdapter.ActionDiscoveryFinished:
                        {
                            parent.ScanComplete ();
                            break;
                        }
                }
            }
        }
    }
}
