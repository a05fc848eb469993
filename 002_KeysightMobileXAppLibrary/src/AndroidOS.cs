using System;
using System.IO;
using System.Data.Common;
using Java.Lang;
using Android.App;
using Android.Content;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary.OpenSource;
using Mono.Data.Sqlite;

namespace Keysight.MobileX.AppLibrary
{
	public class AndroidOS : OS
	{
		public const int EnableBluetoothRequest = 6;

		public AndroidActivity MainActivity {
			get { return _activity; }
			set { 
				_activity = value;
				((AndroidDeviceDiscovery)DeviceDiscovery).MainActivity = value;
			}
		}
		AndroidActivity _activity;

        /// <summary>
        /// The discovery object must be an AndroidDeviceDiscovery, because the MainActivity setter
        /// casts it.
        /// </summary>
        public AndroidOS()
        {
            DeviceDiscovery = new AndroidDeviceDiscovery();
            ApplicationDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            UserDirectory = Android.OS.Environment.ExternalStorageDirectory.Path;
		}

		/// <summary>
		/// Copies the default shared preferences as strings and skips null keys or values; needs
		/// MainActivity to be set first.
		/// </summary>
		internal override ArgMap ReadOldSettings()
		{
			var oldVals = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(_activity).All;
			var ret = new ArgMap();
			foreach(var kvp in oldVals)
			{
				if (kvp.Key == null || kvp.Value == null)
					continue;
				ret[kvp.Key] = kvp.Value.ToString();
			}
			return ret;
		}

		public override string PlatformName { get { return "android"; } }

        public override DbConnection CreateSqliteConnection(string dbpath)
        {
            return new SqliteConnection(dbpath);
        }

		public override void SendSms (string destination, string source, string message)
		{
			// The phone sends from its own number, so source is not passed: the second argument is
			// the service centre, null for the default. A text longer than one SMS goes in parts,
			// which the receiving phone joins. Null sent and delivery intents mean no delivery
			// status is reported.
			var sms = Android.Telephony.SmsManager.Default;
			sms.SendMultipartTextMessage(destination, null, sms.DivideMessage(message), null, null);
		}

		/// <summary>
		/// The callback gets false with no adapter, true if already enabled, and otherwise the
		/// adapter state after the user answers the prompt, whatever result code comes back.
		/// </summary>
		public override void EnableBluetooth (Action<bool> onEnableComplete)
		{
			var adapter = Android.Bluetooth.BluetoothAdapter.DefaultAdapter;
			if (adapter == null)
			{
				// no adapter present
				if (onEnableComplete != null)
				{
					onEnableComplete(false);
				}
				return;
			} 
			if (adapter.IsEnabled)
			{
				// already enabled
				if (onEnableComplete != null)
				{
					onEnableComplete(true);
				}
				return;
			}
			// it's present, but not enabled. Ask user to enable it.
			Intent turnOnIntent = new Intent(Android.Bluetooth.BluetoothAdapter.ActionRequestEnable);
			MainActivity.StartIntent(turnOnIntent, (result, intent1) => {
						if (onEnableComplete != null)
						{
						onEnableComplete(adapter.IsEnabled);
						}
						});
		}

        public override IBitmap BitmapFromBytes(byte[] data)
        {
            return new AndroidBitmap(data);
        }
	}
}
