using System;
using System.Data.Common;
using System.IO;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// The platform's services. The platform creates its OS once; the newest one is the Instance.
    /// </summary>
    public abstract class OS
    {
        public static OS Instance { get; protected set; }

        /// <summary>
        /// Settings live in this file under ApplicationDirectory, one row per group holding the
        /// group's map as JSON; its schema is Settings.sql.
        /// </summary>
        public const string SettingsFileName = "settings.db";

        readonly object _settingsLock = new object ();
        AnalyticsLogger _analyticsLogger;

        protected OS ()
        {
            TimeLog = TimeLog.GetInstance (1000, "OS");
            PlatformProperties = new ArgMap ();
            DeviceDiscovery = new DeviceDiscovery.Dummy ();
            Instance = this;
        }

        public TimeLog TimeLog { get; private set; }

        public string ApplicationName { get; set; }

        public string ApplicationDirectory { get; protected set; }

        public string UserDirectory { get; protected set; }

        public ArgMap PlatformProperties { get; protected set; }

        public DeviceDiscovery DeviceDiscovery { get; protected set; }

        public bool IsDeveloperMode { get; set; }

        /// <summary>
        /// Events go to this logger; the one that does nothing unless another is set.
        /// </summary>
        public AnalyticsLogger AnalyticsLogger
        {
            get { return _analyticsLogger ?? (_analyticsLogger = new AnalyticsLogger.DummyLogger ()); }
            set { _analyticsLogger = value; }
        }

        public void LogEvent (string eventName)
        {
            AnalyticsLogger.LogEvent (eventName);
        }

        public abstract string PlatformName { get; }

        public abstract DbConnection CreateSqliteConnection (string dbpath);

        public abstract void SendSms (string destination, string source, string message);

        public abstract void EnableBluetooth (Action<bool> onEnableComplete);

        public abstract IBitmap BitmapFromBytes (byte[] data);

        /// <summary>
        /// The platform's older settings store: group name to the group's map as JSON.
        /// </summary>
        internal abstract ArgMap ReadOldSettings ();

        /// <summary>
        /// Null for a group never put.
        /// </summary>
        public ArgMap GetSettings (string groupName)
        {
            lock (_settingsLock)
            {
                using (var conn = OpenSettings ())
                using (var cmd = conn.CreateCommand ())
                {
                    cmd.CommandText = "SELECT value FROM settings WHERE groupName = @group";
                    AddParameter (cmd, "@group", groupName);
                    var json = cmd.ExecuteScalar () as string;
                    return json == null ? null : Json.Decode (json) as ArgMap;
                }
            }
        }

        /// <summary>
        /// Replaces the whole group.
        /// </summary>
        public void PutSettings (string groupName, ArgMap settings)
        {
            lock (_settingsLock)
            {
                using (var conn = OpenSettings ())
                {
                    WriteGroup (conn, groupName, Json.Encode (settings));
                }
            }
        }

        /// <summary>
        /// A new database gets the schema and the old settings in one transaction, so they are
        /// taken in once.
        /// </summary>
        DbConnection OpenSettings ()
        {
            var csb = new DbConnectionStringBuilder ();
            csb ["Data Source"] = Path.Combine (ApplicationDirectory, SettingsFileName);
            var conn = CreateSqliteConnection (csb.ConnectionString);
            conn.Open ();
            using (var cmd = conn.CreateCommand ())
            {
                cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'settings'";
                if (Convert.ToInt64 (cmd.ExecuteScalar ()) > 0)
                {
                    return conn;
                }
            }
            using (var tx = conn.BeginTransaction ())
            {
                using (var cmd = conn.CreateCommand ())
                using (var schema = new StreamReader (typeof (OS).Assembly.GetManifestResourceStream ("Settings.sql")))
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = schema.ReadToEnd ();
                    cmd.ExecuteNonQuery ();
                }
                var old = ReadOldSettings ();
                if (old != null)
                {
                    foreach (var kvp in old)
                    {
                        WriteGroup (conn, kvp.Key, kvp.Value as string);
                    }
                }
                tx.Commit ();
            }
            return conn;
        }

        static void WriteGroup (DbConnection conn, string groupName, string json)
        {
            using (var cmd = conn.CreateCommand ())
            {
                cmd.CommandText = "INSERT OR REPLACE INTO settings (groupName, value) VALUES (@group, @value)";
                AddParameter (cmd, "@group", groupName);
                AddParameter (cmd, "@value", json);
                cmd.ExecuteNonQuery ();
            }
        }

        static void AddParameter (DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter ();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add (p);
        }
    }
}
