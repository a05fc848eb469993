/*
 * Tests TestOS settings storage in a temporary directory that is made per test instance and
 * deleted by Dispose. Groups written by one instance must be readable by a second instance. Old
 * shared preferences are taken in only by the first instance on a directory. LogEvent reaches an
 * AnalyticsLogger only after one has been set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Preferences;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    [Collection("Platform")]
    public class OSSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PutSettings_ReadBackByNewInstance_UnknownGroupIsNull()
        {
            var settings = new ArgMap();
            // A nested map and a string that holds both kinds of quote check that nesting and
            // escaping survive the round trip.
            settings["_System_DeveloperMode"] = new ArgMap { { "enable", true } };
            settings["name"] = "it's \"quoted\"";
            // One instance writes and a second one reads, so the values must have reached the
            // directory.
            new TestOS(dir, new TestActivity()).PutSettings("_System_Settings", settings);

            var os = new TestOS(dir, new TestActivity());
            var back = os.GetSettings("_System_Settings");
            // The pipe in the key reaches into the nested group.
            Assert.True(back.GetBool("_System_DeveloperMode|enable"));
            Assert.Equal("it's \"quoted\"", back["name"]);
            Assert.Null(os.GetSettings("unknown"));
        }

        [Fact]
        public void OldPreferences_TakenInOnFirstRunOnly()
        {
            var activity = new TestActivity();
            // Each old preference holds one group as JSON text.
            var old = PreferenceManager.GetDefaultSharedPreferences(activity).All;
            old["group"] = "{\"a\":\"1\"}";
            Assert.Equal("1", new TestOS(dir, activity).GetSettings("group")["a"]);

            old["group"] = "{\"a\":\"2\"}";
            old["later"] = "{\"b\":\"3\"}";
            // A second instance on the same directory ignores the changed and added preferences:
            // group keeps 1 and later stays unknown.
            var os = new TestOS(dir, activity);
            Assert.Equal("1", os.GetSettings("group")["a"]);
            Assert.Null(os.GetSettings("later"));
        }

        class RecordingLogger : AnalyticsLogger
        {
            public readonly List<string> Events = new List<string>();
            public override void LogCrash(Exception exception, ArgMap additionalInfo) { }
            public override void LogEvent(string eventName, ArgMap additionalInfo) { Events.Add(eventName); }
        }

        [Fact]
        public void LogEvent_ReachesAnalyticsLogger()
        {
            var os = new TestOS(dir, new TestActivity());
            // This is logged before any logger exists, so the recorder must not see it, and the
            // call must not throw.
            os.LogEvent("before a logger is set");
            var logger = new RecordingLogger();
            os.AnalyticsLogger = logger;
            os.LogEvent("onCreate");
            Assert.Equal(new[] { "onCreate" }, logger.Events);
        }
    }
}
