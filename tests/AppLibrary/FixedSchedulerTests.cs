/*
 * Checks that FixedScheduler runs one measurement, published once, per configured period, stops
 * cleanly, needs a period, and logs a failing measurement without ending its loop. Subscribers and
 * log handlers are static, so each test removes its own in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Keysight.MobileX.AppLibrary;
using Xunit;

namespace Tests.AppLibrary
{
    public class FixedSchedulerTests
    {
        [Fact]
        public void MeasuresAndPublishesOncePerPeriodUntilStopped()
        {
            var plugin = new CountingPlugin("fixedPace");
            var published = new List<object>();
            SubscriberCallback sub = (t, p) => { lock (published) published.Add(p["value"]); };
            // The plugin named fixedPace publishes each measurement under fixedPace/n, with its
            // number in "value".
            CommunicationManager.Instance.AddSubscriber("fixedPace/n", sub);
            MPlugin.IMPluginSchedulerInternal s = new FixedScheduler();
            try {
                s.Initialize(plugin, new ArgMap { { "period", 50 } });
                s.Start();
                Thread.Sleep(500);
                s.Stop();
                int atStop = plugin.Count;
                Thread.Sleep(150);
                // A 50 ms period over 500 ms gives about 10 passes; 5 to 12 leaves room for
                // timing.
                Assert.InRange(atStop, 5, 12);
                Assert.Equal(atStop, plugin.Count);
                // Exactly one publish per pass.
                lock (published) Assert.Equal(atStop, published.Count);
            } finally {
                CommunicationManager.Instance.RemoveSubscriber("fixedPace/n", sub);
            }
        }

        [Fact]
        public void StartWithoutPeriodFails()
        {
            MPlugin.IMPluginSchedulerInternal s = new FixedScheduler();
            // Null settings carry no period, and Start names the missing setting.
            s.Initialize(new CountingPlugin("noPeriod"), null);
            var e = Assert.Throws<Exception>(() => s.Start());
            Assert.Contains("period", e.Message);
        }

        [Fact]
        public void FailingMeasurementIsLoggedAndLoopGoesOn()
        {
            // FailFirst makes the first measurement throw.
            var plugin = new CountingPlugin("failing") { FailFirst = true };
            var logged = new List<LogMessageEventArgs>();
            EventHandler<LogMessageEventArgs> onLog = (o, e) => { lock (logged) logged.Add(e); };
            LogManager.MessageLogged += onLog;
            MPlugin.IMPluginSchedulerInternal s = new FixedScheduler();
            try {
                s.Initialize(plugin, new ArgMap { { "period", 20 } });
                s.Start();
                Thread.Sleep(200);
                s.Stop();
            } finally {
                LogManager.MessageLogged -= onLog;
            }
            // More than two passes show that the loop went on after the failure.
            Assert.True(plugin.Count > 2);
            // The failure is logged under FixedScheduler with the thrown InvalidOperationException
            // attached.
            lock (logged)
                Assert.Contains(logged, e => e.LoggerName == "FixedScheduler"
                    && e.Message.Contains("Exception making measurements")
                    && e.Exception is InvalidOperationException);
        }
    }
}
