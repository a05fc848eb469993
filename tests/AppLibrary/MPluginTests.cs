/*
 * Tests an MPlugin end to end through the process-wide CommunicationManager. CountingPlugin raises
 * a shared counter on each MakeMeasurements call and stores it in its one parameter. The test
 * subscribes to that parameter's topic, starts the plugin and waits for the first three published
 * values. It then checks the service path the plugin registers, calls getGui to get back the
 * zipped GUI the plugin was started with, and waits until an echo time has been recorded for the
 * calling host. Closing the plugin must stop further measurements, which the final count
 * comparison checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    /// <summary>A plugin whose one parameter "n" is the number of measurements made.</summary>
    internal class CountingPlugin : MPlugin
    {
        /// <summary>
        /// Shared between MakeMeasurements and readers of Count, so it is raised with Interlocked
        /// and read with Volatile.
        /// </summary>
        private int count;
        /// <summary>
        /// When set, the first measurement throws after the count is already 1, so the first value
        /// that can be published is 2.
        /// </summary>
        internal bool FailFirst;

        internal CountingPlugin(string name, ArgMap startParameters = null)
            : base(Named(startParameters ?? new ArgMap(), name))
        {
            Parameters.Add(new Parameter("n"));
        }

        /// <summary>
        /// Writes the name into the map it is given and returns that same map, so a caller's start
        /// parameters are changed in place.
        /// </summary>
        private static ArgMap Named(ArgMap startParameters, string name)
        {
            startParameters["name"] = name;
            return startParameters;
        }

        internal int Count { get { return Volatile.Read(ref count); } }

        protected internal override void MakeMeasurements(IList<Parameter> parameters = null)
        {
            int n = Interlocked.Increment(ref count);
            if (FailFirst && n == 1)
                throw new InvalidOperationException("meter broke");
            // Parameters[0] is the "n" parameter added in the constructor. The value is the count
            // after the increment, so the first three measurements publish 1, 2 and 3.
            Parameters[0].Value = n;
        }
    }

    public class MPluginTests
    {
        [Fact]
        public void PublishesValuesToSubscriberAndServesGuiAtPath()
        {
            ICommunicationManager cm = CommunicationManager.Instance;
            var zip = new MemoryStream();
            using (var za = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(za.CreateEntry("res/layout/main.xml").Open(), Encoding.UTF8))
                w.Write("<LinearLayout title=\"Counter\"><TextView value=\"@n\"/></LinearLayout>");
            // The GUI map is built from an in-memory zip that holds one layout file; its guiXML
            // bytes and guiMd5 are what getGui must return unchanged.
            ArgMap gui = GuiXmlHelpers.GetArgMapFromZip(zip.ToArray());

            // The gui map is copied into a new ArgMap because Named writes into the map it is
            // given; the original stays as it was for the comparisons below.
            var plugin = new CountingPlugin("counter", new ArgMap(gui) { { "period", 20 } });
            var values = new List<int>();
            var got = new ManualResetEventSlim();
            SubscriberCallback sub = (t, p) => {
                // The lock guards values, which the test thread also reads. A payload without a
                // value key would add -1.
                lock (values) { values.Add(p.GetInt("value", -1)); if (values.Count >= 3) got.Set(); }
            };
            cm.AddSubscriber("counter/n", sub);
            plugin.Start();
            try {
                Assert.True(got.Wait(3000));
                lock (values) Assert.Equal(new[] { 1, 2, 3 }, values.GetRange(0, 3));

                var path = new Destination(plugin.ServicePath);
                // The plugin's service sits under the local node at /i/ followed by its name.
                Assert.Equal("//" + cm.LocalNodeId + "/i/counter", path.FullDestination);
                ArgMap res = cm.CallWait(path.DestinationNode, path.ServiceName, "getGui", new ArgMap(), 5000);
                Assert.Equal((byte[])gui["guiXML"], (byte[])res["guiXML"]);
                Assert.Equal(gui["guiMd5"], res["guiMd5"]);
                ArgMap main = GuiXmlHelpers.GetArgMapFromZip((byte[])res["guiXML"])
                    .GetArgMap("guiXmlParsed").GetArgMap("res/layout/main.xml");
                Assert.Equal("Counter", main.GetArgMap("attrs").GetString("title"));

                // The caller is now a receiving host, and the plugin's echoes to it come back.
                MPlugin.HostInfo hi;
                // The local caller of getGui is keyed by the empty string, and the lookup is made
                // under PluginLock.
                lock (plugin.PluginLock)
                    Assert.True(plugin.host2Info.TryGetValue(string.Empty, out hi));
                // The averager reports long.MaxValue until an echo has been timed, so a lower
                // average shows that a round trip was completed.
                Assert.True(SpinWait.SpinUntil(() => hi.echoTimeAvger.Average() < long.MaxValue, 3000));
            } finally {
                plugin.Close();
                cm.RemoveSubscriber("counter/n", sub);
            }
            // Two readings taken 100 ms apart after Close must be equal, which shows no
            // measurement ran after closing.
            int atClose = plugin.Count;
            Thread.Sleep(100);
            Assert.Equal(atClose, plugin.Count);
        }
    }
}
