/*
 * Wraps an Android Bluetooth device as a Device, taking its name, address and bond state from the
 * platform object. Close runs under the I/O lock: it marks the device closed, detaches the read
 * thread and asks it to stop, closes and drops the socket, and adds a null to the read queue. It
 * then waits up to 5 seconds for the thread outside the lock, and only after that sets the status
 * to NotConnected.
 */
using System.Collections.Concurrent;
using System.Text;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    class AndroidDevice : Device
    {
        internal Android.Bluetooth.BluetoothDevice AndroidDev { get; private set; }
        Logger log = LogManager.GetLogger ("AndroidDevice");

        readonly Java.Util.UUID MY_UUID = Java.Util.UUID.FromString ("00001101-0000-1000-8000-00805f9b34fb");

        Android.Bluetooth.BluetoothSocket _socket;
        bool _isClosed;

        readonly object _ioLock = new object ();
        readonly object _writeLock = new object ();

        WorkerThread ReadThread { get; set; }

        readonly BlockingCollection<string> _readQueue = new BlockingCollection<string> ();
        readonly StringBuilder _rawBuffer = new StringBuilder ();

        public AndroidDevice (Android.Bluetooth.BluetoothDevice dev)
        {
            AndroidDev = dev;
        }

        public override string Name
        {
            get { return AndroidDev.Name; }
        }

        public override string Address
        {
            get { return AndroidDev.Address; }
        }

        public override bool IsBonded
        {
            get { return AndroidDev.BondState == Android.Bluetooth.Bond.Bonded; }
        }

        public override void Close ()
        {
            OS.Instance.TimeLog.Stamp ("BT Close {0}", Address);

            WorkerThread readThread;
            lock (_ioLock)
            {
                _isClosed = true;
                readThread = ReadThread;
                ReadThread = null;
                if (readThread != null)
                {
                    readThread.RequestStop ();
                }
                if (_socket != null)
                {
                    _socket.Close ();
                    _socket = null;
                }
                // A null entry, not data, so anything waiting on the queue receives an item and is
                // released.
                _readQueue.Add (null);
            }

            // Waiting after leaving the lock keeps _ioLock free while the read thread finishes.
            if (readThread != null)
            {
                readThread.WaitForStop (5000);
            }
            ConnectionStatus = ConnectionStatus.NotConnected;
        }
    }
}
