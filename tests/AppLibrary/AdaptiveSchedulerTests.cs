/*
 * Checks that AdaptiveScheduler sets the pace of a plugin's passes from the echo times of its
 * known hosts, and that it refuses a second Start and stops calling the plugin after Stop. Each
 * test counts passes through the plugin's Count while the scheduler's own thread runs.
 */
using System;
using System.Threading;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    public class AdaptiveSchedulerTests
    {
        [Fact]
        public void RunsAtNoHostPaceThenFasterWithShortEchoHost()
        {
            var plugin = new CountingPlugin("adaptivePace");
            MPlugin.IMPluginSchedulerInternal s = new AdaptiveScheduler();
            s.Initialize(plugin, null);
            s.Start();
            try {
                // No host: one pass per second / (MaxPubInProgress - 2), i.e. every 333 ms.
                Thread.Sleep(500);
                int noHost = plugin.Count;
                // At 333 ms a pass, 500 ms gives one or two passes; the upper bound of 3 leaves
                // room for timing.
                Assert.InRange(noHost, 1, 3);

                // A host whose echo takes 30 ms gives 10 ms passes; its echoes go to this node.
                var hi = new MPlugin.HostInfo(string.Empty);
                hi.echoTimeAvger.Add(TimeSpan.FromMilliseconds(30).Ticks);
                // The scheduler's thread is already running, so the host table is changed under
                // the plugin's lock.
                lock (plugin.PluginLock)
                    plugin.host2Info[hi.HostId] = hi;
                Thread.Sleep(700);
                // At 10 ms a pass, 700 ms allows about 70 passes; asking for only 15 leaves wide
                // slack on a loaded machine.
                Assert.True(plugin.Count - noHost >= 15, "passes with host: " + (plugin.Count - noHost));
            } finally {
                s.Stop();
            }
        }

        [Fact]
        public void SecondStartFailsAndStopEndsLoop()
        {
            var plugin = new CountingPlugin("adaptiveStart");
            MPlugin.IMPluginSchedulerInternal s = new AdaptiveScheduler();
            s.Initialize(plugin, null);
            s.Start();
            var e = Assert.Throws<Exception>(() => s.Start());
            Assert.Contains("Already running", e.Message);
            s.Stop();
            int atStop = plugin.Count;
            Thread.Sleep(150);
            // A count that does not move in 150 ms shows that the loop has ended.
            Assert.Equal(atStop, plugin.Count);
            Assert.True(atStop >= 1);
        }
    }
}
