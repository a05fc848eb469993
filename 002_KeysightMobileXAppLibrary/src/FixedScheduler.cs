/*
 * Runs a plugin's measurement cycle on a background thread at a fixed period given in
 * milliseconds. Initialize must come first to supply the plugin and its options. Start then reads
 * the "period" option and launches readLoop, which measures and publishes in a loop under the
 * plugin's lock. Stop signals the manual-reset event that readLoop waits on between cycles, then
 * joins the thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// IMPluginSchedulerInternal that polls at a fixed period.
    /// Internal use only; plugins are responsible for validating and locking access to device.
    /// </summary>
    public sealed class FixedScheduler : IMPluginScheduler, MPlugin.IMPluginSchedulerInternal, IDisposable
    {
        private Logger log;
        private MPlugin _plugin;
        private IDictionary _opts;
        private Thread measThread;
        private long periodTicks;
        private EventWaitHandle loopEWH = new EventWaitHandle(false, EventResetMode.ManualReset);

        public FixedScheduler()
            : base()
        {
        }

        void MPlugin.IMPluginSchedulerInternal.Initialize(MPlugin plugin, IDictionary opts)
        {
            _plugin = plugin;
            _opts = opts;
            // A null options dictionary becomes an empty table, so a later Start fails with the
            // missing-period exception.
            if (_opts == null)
            {
                _opts = new Hashtable();
            }
        }

        #region IMPluginSchedulerInternal interface

        void MPlugin.IMPluginSchedulerInternal.Start()
        {
            if (_opts == null || !(_opts.Contains("period")))
            {
                throw new Exception("FixedScheduler: Option period not set on Start");
            }
            log = LogManager.GetLogger("FixedScheduler");
            // A period of 250 gives 250 × 10,000 = 2,500,000 ticks.
            periodTicks = TimeSpan.TicksPerMillisecond * Convert.ToInt64(_opts["period"], CultureInfo.InvariantCulture);
            // The event stays set after an earlier Stop, so without this reset a restarted loop
            // would see the stop signal after its first cycle.
            loopEWH.Reset();
            measThread = new Thread(readLoop);
            measThread.Name = "FixedScheduler read loop";
            measThread.IsBackground = true;
            measThread.Start();
        }

        void MPlugin.IMPluginSchedulerInternal.Stop()
        {
            loopEWH.Set();
            if (measThread != null)
            {
                // The thread gets one second to finish its current cycle. A timeout is only
                // logged, and the reference is dropped anyway.
                if (!(measThread.Join(1000)))
                {
                    log.Error("Internal ERROR: Timeout trying to stop scheduler thread");
                }
            }
            measThread = null;
        }

        private void readLoop()
        {
            long oldTicks = CommunicationUtilities.GetRelativeTimeTicks();
            long nextTicks = oldTicks;
            int waitTime = 0;
            int maxLateMilli = (int)(periodTicks / TimeSpan.TicksPerMillisecond);
            do {
                // Holding PluginLock keeps this cycle from interleaving with other code that takes
                // the same lock. Exceptions are logged, so one failed cycle does not end the
                // thread.
                lock (_plugin.PluginLock)
                {
                    try
                    {
                        _plugin.MakeMeasurements(null);
                        _plugin.PublishParameters();
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception making measurements", e);
                    }
                }
                long newTicks = CommunicationUtilities.GetRelativeTimeTicks();
                // nextTicks is the scheduled start of this cycle. With a 100 ms period, a cycle
                // that ends 30 ms after its schedule waits 70 ms, and the schedule advances one
                // period.
                waitTime = (int)((periodTicks - (newTicks - nextTicks)) / TimeSpan.TicksPerMillisecond);
                if (waitTime > 0)
                {
                    nextTicks += periodTicks;
                } else if (waitTime < -maxLateMilli)
                {
                    // More than a whole period late (for example 250 ms at 100 ms gives -150), the
                    // schedule restarts from now instead of running catch-up cycles.
                    nextTicks = newTicks;
                    waitTime = 1;
                } else {
                    // Up to one period late, the schedule is kept and the next cycle starts after
                    // a 1 ms wait.
                    nextTicks += periodTicks;
                    waitTime = 1;
                }
            } while (!CommunicationUtilities.WaitOne(loopEWH, waitTime));
        }

        void MPlugin.IMPluginSchedulerInternal.ParametersChanged(IList<Parameter> parameters, string causedBy)
        {
        }

        void MPlugin.IMPluginSchedulerInternal.StreamCreated(MPlugin.HostInfo hostInfo)
        {
        }

        void MPlugin.IMPluginSchedulerInternal.StreamRemoved(MPlugin.HostInfo hostInfo)
        {
        }

        void MPlugin.IMPluginSchedulerInternal.EchoCallback(MPlugin.HostInfo hostInfo)
        {
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Do not make this method virtual!
            // A derived class should not be able to override this method.
            Dispose(true);
            GC.SuppressFinalize(this);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
        }

        /// <summary>
        /// Only the wait handle is released, and nulling it makes a repeated Dispose do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (loopEWH != null)
                {
                    loopEWH.Dispose();
                    loopEWH = null;
                }
            }
        }
        #endregion
    }

}
