using System;
using System.Collections;
using System.Collections.Generic;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    /// <summary>
    /// Base of a measurement plugin; plugin authors derive from it and override MakeMeasurements.
    /// <para>
    /// The start parameters hold the plugin's "name", the GUI map from GuiXmlHelpers.GetArgMapFromZip
    /// ("guiXML", "guiMd5", ...) and the scheduler options: with "period" (ms) a FixedScheduler is
    /// used, otherwise an AdaptiveScheduler ("minLoop", ms). Start registers a service named after
    /// the plugin, so it is reached at "//nodeId/i/name"; its op "getGui" answers guiXML and guiMd5.
    /// Each parameter P is published on topic "name/P" as {"value": value}.
    /// </para>
    /// <para>
    /// A host that asks for the GUI is taken as a receiver of the values (host2Info): after each
    /// publication it is sent an echo, whose round trip feeds its echo-time average, and it is
    /// dropped when its node disconnects.
    /// </para>
    /// </summary>
    public abstract class MPlugin
    {
        /// <summary>
        /// What the plugin calls on its scheduler.
        /// </summary>
        internal interface IMPluginSchedulerInternal
        {
            /// <summary>opts may be null.</summary>
            void Initialize(MPlugin plugin, IDictionary opts);
            void Start();
            void Stop();
            void ParametersChanged(IList<Parameter> parameters, string causedBy);
            void EchoCallback(HostInfo hostInfo);
            void StreamCreated(HostInfo hostInfo);
            void StreamRemoved(HostInfo hostInfo);
        }

        /// <summary>
        /// A host that receives the plugin's values.
        /// </summary>
        internal sealed class HostInfo
        {
            internal HostInfo(string hostId)
            {
                HostId = hostId;
            }

            internal string HostId { get; private set; }
            internal readonly EchoTimeAverager echoTimeAvger = new EchoTimeAverager();
            internal volatile bool echoInProgress;
        }

        /// <summary>
        /// Mean of the last few echo round trips, in ticks; long.MaxValue until the first one.
        /// </summary>
        internal sealed class EchoTimeAverager
        {
            private readonly long[] samples = new long[8];
            private int count, next;

            internal void Add(long ticks)
            {
                lock (samples)
                {
                    samples[next] = ticks;
                    next = (next + 1) % samples.Length;
                    if (count < samples.Length)
                        count++;
                }
            }

            internal long Average()
            {
                lock (samples)
                {
                    if (count == 0)
                        return long.MaxValue;
                    long sum = 0;
                    for (int i = 0; i < count; i++)
                        sum += samples[i];
                    return sum / count;
                }
            }
        }

        /// <summary>
        /// Publications a host may have in flight; AdaptiveScheduler splits a host's echo time into
        /// MaxPubInProgress - 2 slices.
        /// </summary>
        internal const int MaxPubInProgress = 5;
        private const long EchoTimeoutMilliseconds = 5000;

        /// <summary>
        /// Held by the scheduler around MakeMeasurements and PublishParameters, and around every
        /// change of host2Info.
        /// </summary>
        public object PluginLock { get; } = new object();

        internal readonly Dictionary<string, HostInfo> host2Info = new Dictionary<string, HostInfo>();

        public IList<Parameter> Parameters { get; } = new List<Parameter>();

        public string Name { get; private set; }

        /// <summary>
        /// Where the started plugin is reached: "//nodeId/i/name".
        /// </summary>
        public string ServicePath
        {
            get { return service.ServicePath; }
        }

        private readonly ArgMap startParameters;
        private readonly ICommunicationManager cm;
        private readonly Logger log;
        private MService service;
        private IMPluginScheduler scheduler;

        protected MPlugin(ArgMap startParameters, ICommunicationManager communicationManager = null)
        {
            this.startParameters = startParameters ?? new ArgMap();
            Name = this.startParameters.GetString("name");
            if (string.IsNullOrEmpty(Name))
                throw new ArgumentException("MPlugin: start parameter name not set");
            cm = communicationManager ?? CommunicationManager.Instance;
            log = LogManager.GetLogger("MPlugin-" + Name);
        }

        /// <summary>
        /// Sets the Value of the parameters given, or of all of them when parameters is null.
        /// </summary>
        protected internal abstract void MakeMeasurements(IList<Parameter> parameters = null);

        public void Start()
        {
            service = new MService(Name, null, cm);
            service.ServiceCalledCallback = ServiceCalled;
            service.Start();
            scheduler = startParameters.ContainsKey("period")
                ? (IMPluginScheduler)new FixedScheduler()
                : new AdaptiveScheduler();
            var s = (IMPluginSchedulerInternal)scheduler;
            s.Initialize(this, startParameters);
            s.Start();
        }

        public void Close()
        {
            if (scheduler != null)
            {
                ((IMPluginSchedulerInternal)scheduler).Stop();
                scheduler.Dispose();
                scheduler = null;
            }
            if (service != null)
            {
                service.Close();
                service = null;
            }
            lock (PluginLock)
            {
                foreach (string host in host2Info.Keys)
                    cm.RemoveNodeDisconnectHandler(host, HostDisconnected);
                host2Info.Clear();
            }
        }

        /// <summary>
        /// Publishes every parameter's value, then echoes each receiving host that has no echo
        /// outstanding.
        /// </summary>
        protected internal void PublishParameters()
        {
            lock (PluginLock)
            {
                foreach (Parameter p in Parameters)
                    cm.Publish(Name + "/" + p.Name, new ArgMap { { "value", p.Value } });
                foreach (HostInfo hi in host2Info.Values)
                {
                    if (!hi.echoInProgress)
                        SendEcho(hi);
                }
            }
        }

        private void SendEcho(HostInfo hi)
        {
            hi.echoInProgress = true;
            long sent = CommunicationUtilities.GetRelativeTimeTicks();
            var s = (IMPluginSchedulerInternal)scheduler;
            try
            {
                cm.Call(hi.HostId, "<echo>", "echo", new ArgMap(), res =>
                {
                    hi.echoTimeAvger.Add(CommunicationUtilities.GetRelativeTimeTicks() - sent);
                    hi.echoInProgress = false;
                    if (s != null)
                        s.EchoCallback(hi);
                }, err =>
                {
                    log.Debug("Echo to " + hi.HostId + " failed: " + err);
                    hi.echoInProgress = false;
                }, EchoTimeoutMilliseconds);
            }
            catch (Exception e)
            {
                log.Warn("Echo to " + hi.HostId + " not sent", e);
                hi.echoInProgress = false;
            }
        }

        private void ServiceCalled(ServiceParameters sp)
        {
            switch (sp.OperationId)
            {
                case "getGui":
                    if (!startParameters.ContainsKey("guiXML"))
                    {
                        sp.ResponseCallback(null, "No GUI for plugin " + Name);
                        return;
                    }
                    AddHost(sp.FromNode ?? string.Empty);
                    sp.ResponseCallback(new ArgMap {
                        { "guiXML", startParameters["guiXML"] },
                        { "guiMd5", startParameters["guiMd5"] } });
                    break;
                default:
                    sp.ResponseCallback(null, "Unknown opId: " + sp.OperationId);
                    break;
            }
        }

        private void AddHost(string host)
        {
            lock (PluginLock)
            {
                if (host2Info.ContainsKey(host))
                    return;
                var hi = new HostInfo(host);
                host2Info[host] = hi;
                try
                {
                    cm.AddNodeDisconnectHandler(host, HostDisconnected);
                }
                catch (ArgumentException e)
                {
                    log.Warn("No disconnect notice for host " + host + ": " + e.Message);
                }
                var s = (IMPluginSchedulerInternal)scheduler;
                if (s != null)
                    s.StreamCreated(hi);
            }
        }

        /// <summary>
        /// Called under the communication manager's lock, so the host is dropped on another thread.
        /// </summary>
        private void HostDisconnected(string host, string causedBy)
        {
            MThreadPool.QueueUserWorkItem(() =>
            {
                lock (PluginLock)
                {
                    HostInfo hi;
                    if (!host2Info.TryGetValue(host, out hi))
                        return;
                    host2Info.Remove(host);
                    var s = (IMPluginSchedulerInternal)scheduler;
                    if (s != null)
                        s.StreamRemoved(hi);
                }
            });
        }
    }
}
