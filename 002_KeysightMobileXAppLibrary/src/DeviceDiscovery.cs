/*
 * Holds the platform-neutral device types. Device raises ConnectionStatusChanged only when the
 * status actually changes, and posts the handler call to one static worker shared by all devices,
 * so the setter does not run subscribers itself. DeviceDiscovery keeps the known devices by
 * address. A newly reported device replaces any known one at that address, which is closed first,
 * unless it is the very same object. DevicesDiscovered then gets an ArgMap of the device's name,
 * address, object and bond state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{

	public abstract class IBitmap
	{
		protected IBitmap () {}
	}

	public abstract class Device
	{
		static readonly TaskWorker _worker = new TaskWorker ("DeviceStatus");
		bool _isBonded;
		int _timeoutMilliseconds;

		protected Device ()
		{
			// Every device starts with a 700 ms timeout until the setter changes it.
			TimeoutMilliseconds = 700;
		}

		public virtual bool IsBonded
		{
			get { return _isBonded; }
		}

		public abstract string Name { get; }

		public abstract string Address { get; }

		public int TimeoutMilliseconds
		{
			set { _timeoutMilliseconds = value; }
		}

		public abstract void Close ();

		ConnectionStatus _connectionStatus = ConnectionStatus.NotConnected;

		public ConnectionStatus ConnectionStatus
		{
			set
			{
				// Setting the current status again raises no event.
				if (_connectionStatus == value)
				{
					return;
				}
				_connectionStatus = value;
				OnConnectionStatusChanged(value);
			}
		}

		public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

		protected virtual void OnConnectionStatusChanged (ConnectionStatus status)
		{
			_worker.AddWork (
				delegate
				{
					KfHelpers.SafeInvoke (ConnectionStatusChanged, this, new ConnectionStatusEventArgs (status));
				});
		}
	}

	public abstract class DeviceDiscovery
	{
		public class DiscoveredDevicesEventArgs : EventArgs
		{
			public ArgMap NewDevice { get; private set; }

			public DiscoveredDevicesEventArgs (Device device)
			{
				NewDevice = new ArgMap ();
				NewDevice ["name"] = device.Name;
				NewDevice ["address"] = device.Address;
				NewDevice ["device"] = device;
				NewDevice ["bonded"] = device.IsBonded;
			}
		}

		ConcurrentDictionary<string, Device> _AllDevices = new ConcurrentDictionary<string, Device> ();
        protected IDictionary<string, Device> AllDevices
        {
            get { return _AllDevices; }
        }
        public event EventHandler<DiscoveredDevicesEventArgs> DevicesDiscovered;

		protected virtual void OnDevicesDiscovered (Device device)
		{
			Device existingDev;
			if (AllDevices.TryGetValue (device.Address, out existingDev))
			{
				// A reference comparison: the same object reported twice is ignored, while a
				// different object at the same address replaces the known one.
				if (existingDev == device)
					return;
				existingDev.Close ();
			}
			AllDevices [device.Address] = device;

			KfHelpers.SafeInvoke (DevicesDiscovered, this, new DiscoveredDevicesEventArgs (device));
		}

        internal class Dummy : DeviceDiscovery {}
	}

}
