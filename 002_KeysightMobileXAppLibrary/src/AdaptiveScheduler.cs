/*
 * Runs an MPlugin's measure-and-publish cycle on a background thread, paced by the shortest
 * average echo time among the plugin's hosts. Initialize stores the plugin and options. Start
 * reads the optional minLoop setting and launches the thread. Stop signals the thread and blocks
 * until it exits. Each pass holds PluginLock while it measures, publishes and reads echo averages,
 * then waits on the stop handle for the computed delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Logger = Keysight.CommunicationsFabric.Protocol.Logger;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// Scheduler to be used with MPlugins, that attempts to keep measurements as close
    /// to real-time as possible while consuming the least resources possible
    /// </summary>
    public sealed class AdaptiveScheduler : IMPluginScheduler, MPlugin.IMPluginSchedulerInternal, IDisposable
    {
        internal Logger log;
        MPlugin _plugin;
        IDictionary _opts;

        Thread measThread;
        /// <summary>
        /// The longest wait between passes, used when no host has a shorter echo average; Start
        /// raises it to minLoop when that is above one second.
        /// </summary>
        long NoHostLoopDelayTicks = TimeSpan.FromSeconds(1).Ticks;
        /// <summary>
        /// The floor for the computed wait, so the loop cannot spin with no pause; minLoop
        /// overrides it.
        /// </summary>
        long MinimumLoopDelayTicks = TimeSpan.FromMilliseconds(10).Ticks;

        /// <summary>
        /// DoStopEWH and Wait4StopEWH are manual-reset, so a stop request or an exit stays
        /// signalled until Start resets them.
        /// </summary>
        System.Threading.EventWaitHandle
            loopEWH = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset),
            DoStopEWH = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset),
            Wait4StopEWH = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);

        void MPlugin.IMPluginSchedulerInternal.Initialize(MPlugin plugin, IDictionary opts)
        {
            _plugin = plugin;
            _opts = opts;
            // A null options map becomes an empty one, so Start can call Contains on it without a
            // null check.
            if (opts == null)
            {
                _opts = new Hashtable();
            }
        }

        void MPlugin.IMPluginSchedulerInternal.Start()
        {
            if (measThread != null)
            {
                throw new Exception("AdaptiveScheduler: Already running on Start() call");
            }
            log = LogManager.GetLogger("AdaptiveScheduler");
            if (_opts.Contains("minLoop"))
            {
                // minLoop is read as milliseconds: 2000 sets the floor to 2 s and lifts the
                // no-host wait from 1 s to 2 s.
                MinimumLoopDelayTicks = TimeSpan.FromMilliseconds(Convert.ToInt64(_opts["minLoop"],
                    System.Globalization.CultureInfo.InvariantCulture)).Ticks;
                NoHostLoopDelayTicks = Math.Max(TimeSpan.FromSeconds(1).Ticks, MinimumLoopDelayTicks);
            }
            measThread = new Thread(MeasurementThreadLoop);
            measThread.IsBackground = true;
            measThread.Name = "AdaptiveScheduler Meas. Thread";
            // Clears the signals left by the previous Stop; without this the new thread's first
            // wait would see DoStopEWH set and exit after one pass.
            DoStopEWH.Reset();
            Wait4StopEWH.Reset();
            measThread.Start();
        }

        void MPlugin.IMPluginSchedulerInternal.Stop()
        {
            // Blocks until the thread sets Wait4StopEWH, which it does after its current pass or
            // after an exception.
            DoStopEWH.Set();
            Wait4StopEWH.WaitOne();
            measThread = null;
        }

        /// <summary>
        /// No per-host or per-parameter state is kept here, because each pass reads the echo
        /// averages directly, so this and the callbacks below do nothing.
        /// </summary>
        void MPlugin.IMPluginSchedulerInternal.ParametersChanged
        (IList<Parameter> parameters, string causedBy)
        {
        }

        /// <summary>
        /// The method that runs the measurements and publishes them on time to interested hosts
        /// </summary>
        internal void MeasurementThreadLoop()
        {
            try
            {
                long pubDelayInXTicks = 0, measTimeTicks = 0, oldT = 0;
                long curT = CommunicationUtilities.GetRelativeTimeTicks();
                long optPubDelayTicks;
                int optPubDelayMsecs;
                do
                {
                    // make measurements, and find out how long to wait before the next one
                    // pubDelayInXTicks is used to skew the periods to scatter the publications
                    lock (_plugin.PluginLock)
                    {
                        _plugin.MakeMeasurements();
                        _plugin.PublishParameters();
                        oldT = curT;
                        curT = CommunicationUtilities.GetRelativeTimeTicks();
                        // The time between pass starts minus the previous planned wait, which is
                        // roughly how long measuring and publishing took; on the first pass the
                        // planned wait is 0.
                        measTimeTicks = curT - oldT - pubDelayInXTicks;
                        optPubDelayTicks = NoHostLoopDelayTicks;

                        // The shortest host echo average becomes the cycle, capped at
                        // NoHostLoopDelayTicks; with no hosts the cap stands.
                        foreach (var h in _plugin.host2Info.Values)
                        {
                            long estTicksToHost = h.echoTimeAvger.Average();

                            if (optPubDelayTicks > estTicksToHost)
                            {
                                optPubDelayTicks = estTicksToHost;
                            }
                        }
                    }
                    // Spreads the cycle over MaxPubInProgress - 2 passes and takes off the
                    // measuring time. With a divisor of 4, a 400 ms echo and 30 ms of measuring
                    // give 100 - 30 = 70 ms, before the floor is applied.
                    pubDelayInXTicks = optPubDelayTicks / (MPlugin.MaxPubInProgress - 2)
                        - measTimeTicks;
                    if (pubDelayInXTicks < MinimumLoopDelayTicks)
                    {
                        pubDelayInXTicks = MinimumLoopDelayTicks;
                    }
                    optPubDelayMsecs = (int)(pubDelayInXTicks / TimeSpan.TicksPerMillisecond);
                }
                while (!CommunicationUtilities.WaitOne(DoStopEWH, optPubDelayMsecs));
            }
            catch (Exception ex)
            {
                // Any exception ends the loop; it is logged, and the exit is still signalled below
                // so Stop does not wait forever.
                log.Error("Unexpected exception: ", ex);
            }
            Wait4StopEWH.Set();
        }

        void MPlugin.IMPluginSchedulerInternal.EchoCallback(MPlugin.HostInfo hi)
        {
        }

        void MPlugin.IMPluginSchedulerInternal.StreamCreated(MPlugin.HostInfo hi)
        {
        }

        void MPlugin.IMPluginSchedulerInternal.StreamRemoved(MPlugin.HostInfo hi)
        {
        }

        #region IDisposable Support
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each handle is nulled after it is disposed, so a second Dispose call skips it.
                if (loopEWH != null)
                {
                    loopEWH.Dispose();
                    loopEWH = null;
                }
                if (DoStopEWH != null)
                {
                    DoStopEWH.Dispose();
                    DoStopEWH = null;
                }
                if (Wait4StopEWH != null)
                {
                    Wait4StopEWH.Dispose();
                    Wait4StopEWH = null;
                }
            }
        } 
        #endregion
    }
}
