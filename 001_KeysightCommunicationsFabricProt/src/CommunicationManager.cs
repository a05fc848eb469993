/*
 * Routes messages within the process through two callback tables guarded by one lock: destination
 * host to handlers, and normalized topic path to handlers, each inner entry keyed by the causedBy
 * string that registered it. DeliverMessageTo first follows host aliases. It then snapshots the
 * matching callbacks under the lock and invokes them outside it. When nothing can receive a
 * message that has a sender, it sends an error response back through the same path. Adding the
 * first handler for a host, removing the last one, and adding or removing topic handlers fire
 * registered callbacks while the lock is held. The public publish, call and subscribe members
 * forward to a LocalHandler. A single static instance is shared through Instance and
 * CreateWithFixedId, and Dispose empties every table and frees that slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
public class CommunicationManager : ICommMgrInternal, ICommunicationManager, IDisposable
{
    private Logger log;

    /// <summary>
    /// Receives every public Publish, Call, subscriber and service request. It is built in the
    /// constructor with this manager and initialized there, and its CommDir is what
    /// ICommMgrInternal.CommDir returns.
    /// </summary>
    private LocalHandler localHand;

    public string Version { get; private set; }
    public string RemoteNode { get { return "<remote>"; } }
    public string ServiceNode { get { return "<service>"; } }

    private string localNodeId;
    public string LocalNodeId { get { return localNodeId; } }
    public string RemoteNodeId { get; internal set; }

    private bool isDeveloper;
    private bool Developer { set { isDeveloper = value; } }

    /// <summary>
    /// When set, it sees every message entering DeliverMessageTo after the payload reference is
    /// taken and before routing, including messages that no handler receives.
    /// </summary>
    internal HandlerDeliveryFunc TraceHook { get; set; }

    #region host and topic dictionaries
    /// <summary>
    /// Maps an alias host to its target. Targets may themselves be aliases, and DeliverMessageTo
    /// follows the chain until a name has no entry; AddHostMap refuses mappings that would close a
    /// loop, so that walk ends.
    /// </summary>
    private Dictionary<string, string> hostRemapping = new Dictionary<string, string>();
    /// <summary>
    /// A host is treated as connected exactly while it has a key here; the key is removed as soon
    /// as its inner causedBy-to-callback map becomes empty.
    /// </summary>
    private Dictionary<string, Dictionary<string, HandlerDeliveryFunc>> host2Handlers
        = new Dictionary<string, Dictionary<string, HandlerDeliveryFunc>>();
    /// <summary>
    /// Keys are normalized topic paths as produced by AddTopicHandler, so lookups with a raw topic
    /// name will not match.
    /// </summary>
    private Dictionary<string, Dictionary<string, HandlerDeliveryFunc>> topic2Handlers
        = new Dictionary<string, Dictionary<string, HandlerDeliveryFunc>>();

    private DestinationChangedCallback hostConnectHandlers;
    /// <summary>
    /// Keyed by node id or by the catch-all key "&lt;all&gt;". A per-node entry fires once, when
    /// that node loses its last handler, and is then dropped; the "&lt;all&gt;" entry stays until
    /// explicitly removed.
    /// </summary>
    private Dictionary<string, DestinationChangedCallback> hostDisconnectHandlers
        = new Dictionary<string, DestinationChangedCallback>();
    private DestinationChangedCallback newTopicHandlers;
    private Dictionary<string, DestinationChangedCallback> removeTopicHandlers
        = new Dictionary<string, DestinationChangedCallback>();
    /// <summary>
    /// Guards all tables, the alias map and the callback delegates. Connect, disconnect and topic
    /// callbacks run while it is held; a callback may re-enter on the same thread, but it must not
    /// wait on another thread that needs this lock.
    /// </summary>
    internal object HandlerDictLock { get; private set; }
    #endregion

    CommunicationDirectory ICommMgrInternal.CommDir { get { return localHand.CommDir; } }

    private CommunicationManager(string hostId)
    {
        HandlerDictLock = new object();

        _messageCounter = new CommunicationUtilities.MessageCounter();

        try {
            // Falls back to "0.0" if reading the executing assembly's version throws.
            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        } catch (Exception) {
            Version = "0.0";
        }

        // Captured only once, at construction.
        Developer = Debugger.IsAttached;

        localNodeId = hostId;
        RemoteNodeId = null;
        localHand = new LocalHandler(this);
        localHand.Initialize();

        log = LogManager.GetLogger("CommunicationManager");

        // Only fills environment keys that are still missing, so values set earlier by the
        // application win. The entry assembly can be null, for example when the runtime is hosted
        // from unmanaged code, hence the fixed fallbacks.
        ArgMap environment = CommEnvironment.GetEnvironment();
        if (!environment.ContainsKey("appName") || !environment.ContainsKey("appRev")) {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            if (!environment.ContainsKey("appName")) {
                String s = (entryAssembly != null ? entryAssembly.ManifestModule.Name : null) ?? "c#prog";
                CommEnvironment.SetEnvironment("appName", s);
            }
            if (!environment.ContainsKey("appRev")) {
                String s = (entryAssembly != null ? entryAssembly.GetName().Version.ToString(3) : null) ?? "???";
                CommEnvironment.SetEnvironment("appRev", s);
            }
        }
        if (!environment.ContainsKey("device"))
            CommEnvironment.SetEnvironment("device", "unknown");
        if (!environment.ContainsKey("mfr"))
            CommEnvironment.SetEnvironment("mfr", "Keysight Technologies");
    }
    #region CreateWithFixedId
    /// <summary>
    /// Returns the existing instance whenever one exists, ignoring fixedId. Otherwise it hashes the
    /// id so that a given string always yields the same node id. For example, any string gives 16
    /// MD5 bytes, BitConverter renders them as "AB-CD-…", and removing the dashes leaves 32
    /// uppercase hex characters. A null id is replaced by a new GUID, so that id differs on every
    /// run.
    /// </summary>
    public static ICommunicationManager CreateWithFixedId(string fixedId)
    {
        if (defInstance != null)
            return defInstance;

        if (fixedId == null)
            fixedId = Guid.NewGuid().ToString();

        // pretty clumsy, but we need to get the same node id each time for a given agent

        byte[] raw = Encoding.ASCII.GetBytes(fixedId);
        byte[] hash = MD5.Create().ComputeHash(raw);
        fixedId = BitConverter.ToString(hash).Replace("-", string.Empty);

        var CommMgrNew = new CommunicationManager(fixedId);
        // Installs the new manager only if the slot is still empty. A thread that loses the race
        // disposes its own manager, and that Dispose leaves the slot alone because the slot does
        // not hold that manager, so every caller returns the winner.
        if (Interlocked.CompareExchange(ref defInstance, CommMgrNew, null) != null)
            CommMgrNew.Dispose();

        return defInstance;
    }
    #endregion CreateWithFixedId

    /// <summary>
    /// Ignores a null source and self-mappings, and rejects a second mapping for the same source.
    /// It walks the chain from toHost looking for fromHost. For example, with A→B stored, adding
    /// B→A walks t=A→B, reaches fromHost B and throws. Adding C→A walks A→B, stops because B has no
    /// entry, and is stored.
    /// </summary>
    void ICommMgrInternal.AddHostMap(string fromHost, string toHost)
    {
        if (fromHost == null || fromHost.Equals(toHost))
            return;

        lock (HandlerDictLock) {
            if (hostRemapping.ContainsKey(fromHost))
                throw new ArgumentException("Duplicate host remapping: " + fromHost);

            string t = toHost;
            while (hostRemapping.ContainsKey(t)) {
                t = hostRemapping[t];
                if (fromHost.Equals(t))
                    throw new ArgumentException(
                        "Invalid host remapping, remapping loop detected on call to AddHostMap(" +
                        fromHost + ", " + toHost + ")");
            }
            hostRemapping[fromHost] = toHost;
        }
    }

    /// <summary>
    /// Removes only the direct entry; aliases that chained through fromHost now end at fromHost
    /// itself.
    /// </summary>
    void ICommMgrInternal.RemoveHostMap(string fromHost)
    {
        lock (HandlerDictLock) {
            hostRemapping.Remove(fromHost);
        }
    }

    /// <summary>
    /// Registering again under the same causedBy replaces that callback without raising a connect.
    /// Only the first registration for a host fires hostConnectHandlers, synchronously and under
    /// the lock, and then queues NodeConnectionChanged.
    /// </summary>
    void ICommMgrInternal.AddHostHandler(string destHost, string causedBy, HandlerDeliveryFunc cb)
    {
        if (destHost != null && destHost.Length > 0 && destHost[0] == '/')
            throw new ArgumentException("Invalid destHost, starts w/ '/'");

        lock (HandlerDictLock) {
            Dictionary<string, HandlerDeliveryFunc> hostHandlers;
            bool first = false;

            if (host2Handlers.ContainsKey(destHost)) {
                hostHandlers = host2Handlers[destHost];
            } else {
                hostHandlers = new Dictionary<string, HandlerDeliveryFunc>();
                host2Handlers[destHost] = hostHandlers;
                first = true;
            }
            // Entries are keyed by causedBy, so one registrant holds at most one callback per
            // host.
            hostHandlers[causedBy] = cb;

            if (first) {
                if (hostConnectHandlers != null)
                    hostConnectHandlers(destHost, causedBy);
                OnNodeConnectionChanged(true, destHost, causedBy);
            }
        }
    }

    /// <summary>
    /// Removes the entry by causedBy. When the host's last entry goes, the host key is deleted.
    /// Then the "&lt;all&gt;" disconnect callbacks and that host's own callbacks are combined and
    /// invoked once under the lock. The host's own callbacks are discarded, so they never fire for
    /// a later reconnect.
    /// </summary>
    void ICommMgrInternal.RemoveHostHandler(string destHost, string causedBy, HandlerDeliveryFunc cb)
    {
        DestinationChangedCallback last = null;
        bool gone = false;

        if (destHost.Length > 0 && destHost[0] == '/')
            throw new ArgumentException("Invalid destHost, starts w/ '/'");

        lock (HandlerDictLock) {
            if (host2Handlers.ContainsKey(destHost)) {
                Dictionary<string, HandlerDeliveryFunc> hostHandlers = host2Handlers[destHost];
                if (hostHandlers == null)
                    return;

                hostHandlers.Remove(causedBy);
                if (hostHandlers.Count == 0) {
                    host2Handlers.Remove(destHost);
                    gone = true;
                    if (hostDisconnectHandlers.ContainsKey("<all>"))
                        last += hostDisconnectHandlers["<all>"];
                    if (hostDisconnectHandlers.ContainsKey(destHost)) {
                        last += hostDisconnectHandlers[destHost];
                        hostDisconnectHandlers.Remove(destHost);
                    }
                } else {
                    host2Handlers[destHost] = hostHandlers;
                }
            }

            // Disconnect callbacks run under the lock, like connect callbacks. The event is raised
            // even when no callback is registered, as on connect.
            if (gone) {
                if (last != null)
                    last(destHost, causedBy);
                OnNodeConnectionChanged(false, destHost, causedBy);
            }
        }
    }

    /// <summary>
    /// Set at the start of Dispose and closed at its end.
    /// </summary>
    private EventWaitHandle _disposingEWH = new EventWaitHandle(false, EventResetMode.ManualReset);

    /// <summary>
    /// The event is not raised here. A delegate is handed to MThreadPool, and it re-reads
    /// NodeConnectionChanged when it runs, so subscribers removed in the meantime, or cleared by
    /// Dispose, are skipped. The first null check only avoids queueing when there are no
    /// subscribers.
    /// </summary>
    private void OnNodeConnectionChanged(bool isConnect, string host, string causedBy)
    {
        EventHandler<NodeConnectionEventArgs> hostHandler = NodeConnectionChanged;
        if (hostHandler != null)
            MThreadPool.QueueUserWorkItem(delegate {
                hostHandler = NodeConnectionChanged;
                if (hostHandler != null)
                    hostHandler(this, new NodeConnectionEventArgs(isConnect, host, causedBy));
            });
    }

    /// <summary>
    /// Returns copies made under the lock, host to set of causedBy names, so callers can iterate
    /// without holding it while handlers change.
    /// </summary>
    Dictionary<string, HashSet<string>> ICommMgrInternal.GetHostList()
    {
        var hostList = new Dictionary<string, HashSet<string>>();
        lock (HandlerDictLock) {
            foreach (string host in host2Handlers.Keys)
                hostList[host] = new HashSet<string>(host2Handlers[host].Keys); // copy write
        }
        return hostList;
    }

    /// <summary>
    /// Connect callbacks are global; they receive the host name and causedBy for every host that
    /// gets its first handler.
    /// </summary>
    public void AddNodeConnectHandler(DestinationChangedCallback destinationChangeCallback)
    {
        lock (HandlerDictLock) {
            hostConnectHandlers += destinationChangeCallback;
        }
    }

    public void RemoveNodeConnectHandler(DestinationChangedCallback destinationChangeCallback)
    {
        lock (HandlerDictLock) {
            hostConnectHandlers -= destinationChangeCallback;
        }
    }

    /// <summary>
    /// A null node registers for every disconnect. Otherwise one alias step is applied, and the
    /// node must currently have handlers, so callbacks cannot be attached before a node connects.
    /// New callbacks are appended to any already stored for that key.
    /// </summary>
    public void AddNodeDisconnectHandler(string nodeId, DestinationChangedCallback destinationChangeCallback)
    {
        lock (HandlerDictLock) {
            if (nodeId == null)
                nodeId = "<all>";
            else {
                if (hostRemapping.ContainsKey(nodeId))
                    nodeId = hostRemapping[nodeId];
                if (!host2Handlers.ContainsKey(nodeId))
                    throw new ArgumentException("AddNodeDisconnectHandler: Node " + nodeId + " not registered.");
            }

            if (hostDisconnectHandlers.ContainsKey(nodeId))
                destinationChangeCallback = (DestinationChangedCallback)Delegate.Combine(
                        hostDisconnectHandlers[nodeId], destinationChangeCallback);
            hostDisconnectHandlers[nodeId] = destinationChangeCallback;
        }
    }

    /// <summary>
    /// Needs no prior registration. Delegate.Remove drops the last matching occurrence, and an
    /// empty result deletes the key so no null delegate is left stored.
    /// </summary>
    public void RemoveNodeDisconnectHandler(string nodeId, DestinationChangedCallback destinationChangeCallback)
    {
        lock (HandlerDictLock) {
            if (nodeId == null)
                nodeId = "<all>";
            else if (hostRemapping.ContainsKey(nodeId))
                nodeId = hostRemapping[nodeId];

            if (hostDisconnectHandlers.ContainsKey(nodeId)) {
                destinationChangeCallback =
                    (DestinationChangedCallback)Delegate.Remove(
                        hostDisconnectHandlers[nodeId], destinationChangeCallback);
                if (destinationChangeCallback != null)
                    hostDisconnectHandlers[nodeId] = destinationChangeCallback;
                else
                    hostDisconnectHandlers.Remove(nodeId);
            }
        }
    }

    /// <summary>
    /// These fire on every AddTopicHandler call, not only when a topic first appears.
    /// </summary>
    void ICommMgrInternal.AddNewTopicHandler(DestinationChangedCallback cb)
    {
        lock (HandlerDictLock) {
            newTopicHandlers += cb;
        }
    }

    void ICommMgrInternal.RemoveNewTopicHandler(DestinationChangedCallback cb)
    {
        lock (HandlerDictLock) {
            newTopicHandlers -= cb;
        }
    }

    /// <summary>
    /// The topic is not normalized here, so it must be given in the stored form, for example
    /// "/p/temp", or the registration check throws. A null topic registers under "&lt;all&gt;".
    /// </summary>
    void ICommMgrInternal.AddRemoveTopicHandler(string topic, DestinationChangedCallback cb)
    {
        lock (HandlerDictLock) {
            if (topic == null)
                topic = "<all>";
            else if (!topic2Handlers.ContainsKey(topic))
                throw new ArgumentException("AddRemoveTopicHandler: Topic " + topic + " not registered.");

            if (removeTopicHandlers.ContainsKey(topic))
                cb = (DestinationChangedCallback)Delegate.Combine(
                        removeTopicHandlers[topic], cb);
            removeTopicHandlers[topic] = cb;
        }
    }

    void ICommMgrInternal.RemoveRemoveTopicHandler(string topic, DestinationChangedCallback cb)
    {
        lock (HandlerDictLock) {
            if (topic == null)
                topic = "<all>";

            if (removeTopicHandlers.ContainsKey(topic)) {
                cb = (DestinationChangedCallback)Delegate.Remove(
                    removeTopicHandlers[topic], cb);
                if (cb != null)
                    removeTopicHandlers[topic] = cb;
                else
                    removeTopicHandlers.Remove(topic);
            }
        }
    }

    /// <summary>
    /// Normalization: "temp" becomes "/p/temp"; "/x/y" has 'x' in its second position, not 'm' or
    /// 'p', so it becomes "/p/x/y"; "/m/a" and "/p/a" stay as they are. RemoveTopicHandler applies
    /// the same rules so that keys match.
    /// </summary>
    void ICommMgrInternal.AddTopicHandler(string topic, string causedBy, HandlerDeliveryFunc cb)
    {
        if (topic == null || topic.Length == 0)
            throw new ArgumentException("Missing topic");

        if (topic[0] != '/')
            topic = "/p/" + topic;
        if ("mp".IndexOf(topic[1]) < 0)
            topic = "/p" + topic;

        lock (HandlerDictLock) {
            Dictionary<string, HandlerDeliveryFunc> topicHandlers = null;
            if (!topic2Handlers.ContainsKey(topic)) {
                topicHandlers = new Dictionary<string, HandlerDeliveryFunc>();
                topic2Handlers[topic] = topicHandlers;
            } else
                topicHandlers = topic2Handlers[topic];
            topicHandlers[causedBy] = cb;

            // Runs even when the topic already existed or the same causedBy only replaced its
            // callback.
            if (newTopicHandlers != null)
                newTopicHandlers(topic, causedBy);
        }
    }

    /// <summary>
    /// An unknown topic returns without firing anything. Otherwise remove-topic callbacks fire on
    /// every removal, not only when the topic empties. The topic's own callbacks are dropped once
    /// its last handler goes, while "&lt;all&gt;" callbacks always fire. Like the add side, all of
    /// this happens under the lock.
    /// </summary>
    void ICommMgrInternal.RemoveTopicHandler(string topic, string causedBy, HandlerDeliveryFunc cb)
    {
        DestinationChangedCallback last = null;

        if (topic == null || topic.Length == 0)
            throw new ArgumentException("Missing topic");

        if (topic[0] != '/')
            topic = "/p/" + topic;
        if ("mp".IndexOf(topic[1]) < 0)
            topic = "/p" + topic;

        lock (HandlerDictLock) {
            Dictionary<string, HandlerDeliveryFunc> topicHandlers = null;
            if (!topic2Handlers.ContainsKey(topic))
                return;

            topicHandlers = topic2Handlers[topic];
            topicHandlers.Remove(causedBy);
            bool empty = topicHandlers.Count == 0;
            if (empty) {
                topic2Handlers.Remove(topic);
            } else {
                // still should maintain the decrement list even if never removed from
                // topic2Handlers because the decrements will still occur if they are
                // removed from the list below
                topic2Handlers[topic] = topicHandlers;
            }

            if (removeTopicHandlers.ContainsKey(topic)) {
                last += removeTopicHandlers[topic];
                if (empty) {
                    removeTopicHandlers.Remove(topic);
                    // if all is empty that won't matter
                }
            }

            // regardless, always decrement ALL
            if (removeTopicHandlers.ContainsKey("<all>"))
                last += removeTopicHandlers["<all>"];

            if (last != null)
                last(topic, causedBy);
        }
    }

    Dictionary<string, HashSet<string>> ICommMgrInternal.GetTopicList()
    {
        var topicList = new Dictionary<string, HashSet<string>>();
        lock (HandlerDictLock) {
            foreach (string topic in topic2Handlers.Keys)
                topicList[topic] = new HashSet<string>(topic2Handlers[topic].Keys); // copy write
        }
        return topicList;
    }

    /// <summary>
    /// Holds the lock across both snapshots and both callbacks, so no registration or
    /// connect/disconnect callback can fall between the initial lists and the receiver's setup. The
    /// nested locks in GetHostList and GetTopicList re-enter the same monitor on this thread.
    /// </summary>
    void ICommMgrInternal.StartRemoteListManagerConnection(
        ListManagerStartConnection hostListUpdate, ListManagerStartConnection topicListUpdate)
    {
        lock (HandlerDictLock) {
            hostListUpdate(((ICommMgrInternal) this).GetHostList());
            topicListUpdate(((ICommMgrInternal) this).GetTopicList());
        }
    }

    /// <summary>
    /// Both close callbacks run under the lock so no table change interleaves with the shutdown of
    /// the two list connections.
    /// </summary>
    void ICommMgrInternal.CloseRemoteListManagerConnection(
        ListManagerCloseConnection hostMgrClose, ListManagerCloseConnection topicMgrClose)
    {
        lock (HandlerDictLock) {
            hostMgrClose();
            topicMgrClose();
        }
    }

    /// <summary>
    /// Builds a map with "topics" and "hosts", each taking a name to a list of entries with
    /// causedBy, the callback target's class name and its method name. Targets whose runtime type
    /// name is exactly "MessageHandler" also get their connection number, and in the topic list
    /// their remote node id; subclasses do not match this name test.
    /// </summary>
    internal ArgMap DebugListTables()
    {
        ArgMap debugMap = new ArgMap();
        ArgMap topics = new ArgMap();
        ArgMap hosts = new ArgMap();

        lock (HandlerDictLock) {
            foreach (string topic in topic2Handlers.Keys) {
                Dictionary<string, HandlerDeliveryFunc> topicHandlers = topic2Handlers[topic];
                ArgList topicClients = new ArgList();
                foreach (string causedBy in topicHandlers.Keys) {
                    HandlerDeliveryFunc clientCb = topicHandlers[causedBy];
                    ArgMap clientEntry = new ArgMap();
                    clientEntry["causedBy"] = causedBy;
                    if (clientCb.Target != null) {
                        string ClassName = clientCb.Target.GetType().Name;
                        if ("MessageHandler".Equals(ClassName)) {
                            MessageHandler messageHandler = (MessageHandler) clientCb.Target;
                            ClassName = ClassName + " #" + messageHandler.ConnectionNumberString;
                            clientEntry["remoteId"] = messageHandler.RemoteNodeId;
                        }
                        clientEntry["class"] = ClassName;
                    }
                    if (clientCb.Method != null)
                        clientEntry["method"] = clientCb.Method.Name;
                    topicClients.Add(clientEntry);
                }
                topics[topic] = topicClients;
            }

            foreach (string host in host2Handlers.Keys) {
                Dictionary<string, HandlerDeliveryFunc> hostHandlers = host2Handlers[host];
                ArgList hostClients = new ArgList();
                foreach (string causedBy in hostHandlers.Keys) {
                    HandlerDeliveryFunc clientCb = hostHandlers[causedBy];
                    ArgMap clientEntry = new ArgMap();
                    clientEntry["causedBy"] = causedBy;
                    if (clientCb.Target != null) {
                        string ClassName = clientCb.Target.GetType().Name;
                        if ("MessageHandler".Equals(ClassName)) {
                            var messageHandler = (MessageHandler) clientCb.Target;
                            ClassName = ClassName + " #" + messageHandler.ConnectionNumberString;
                        }
                        clientEntry["class"] = ClassName;
                    }
                    if (clientCb.Method != null)
                        clientEntry["method"] = clientCb.Method.Name;
                    hostClients.Add(clientEntry);
                }
                hosts[host] = hostClients;
            }
        }

        debugMap["topics"] = topics;
        debugMap["hosts"] = hosts;

        return debugMap;
    }

    internal CommunicationUtilities.MessageCounter _messageCounter { get; private set; }

    /// <summary>
    /// Counts the message and then routes it to its own DestinationNode. Error responses generated
    /// during delivery come back through here, so they are counted too.
    /// </summary>
    void ICommMgrInternal.DeliverMessage(RawMessage message)
    {
        _messageCounter.IncrementCount(message);
        DeliverMessageTo(message, message.DestinationNode);
    }

    internal void DeliverMessageTo(RawMessage message, string dHost)
    {
        var deliveryFunctions = new List<HandlerDeliveryFunc>();

        // A null payload is replaced by an empty map so the reference and read-only counts below
        // always have an object.
        if (message.Payload == null)
            message.Payload = new ArgMap();

        // invariant: for each message in the framework, either the 
        // owner does the release, or the message handler releases

        message.Payload.AddReference();
        message.Payload.IncrementReadOnly();
        message.PayloadReleased = false;

        if (TraceHook != null)
            TraceHook(message);

        // Follows alias chains to the final host, for example A→B→C delivers to C; a null
        // destination is left untouched.
        if (dHost != null) {
            lock (HandlerDictLock) {
                while (hostRemapping.ContainsKey(dHost))
                    dHost = hostRemapping[dHost];
            }
        }

        // Topic routing, keyed by FullPath, applies only when the destination is exactly empty and
        // the type is publish/subscribe or manager-to-manager. Every other case, including an
        // empty destination with another type, uses the host table.
        if ((string.Empty.Equals(dHost)) &&
            (message.MessageType == MessageType.PublishSubscribe
             || message.MessageType == MessageType.ManagerToManager)) {
            // no "to"
            lock (HandlerDictLock) {
                if (topic2Handlers.ContainsKey(message.FullPath)) {
                    Dictionary<string, HandlerDeliveryFunc> topicHandlers = topic2Handlers[message.FullPath];
                    deliveryFunctions.AddRange(topicHandlers.Values);
                }
            }
        } else {
            lock (HandlerDictLock) {
                if (host2Handlers.ContainsKey(dHost)) {
                    Dictionary<string, HandlerDeliveryFunc> hostHandlers = host2Handlers[dHost];
                    deliveryFunctions.AddRange(hostHandlers.Values);
                }
            }

            // deliver a "no such node" message if there is no node registered
            if ((deliveryFunctions.Count == 0) && (message.From != null)) {
                var ex = new MessageException("No registered node: " + dHost, MessageErrorCode.NoSuchNode);
                var errorMessage = RawMessage.CreateResponse(message.From, null, ex);
                ((ICommMgrInternal) this).DeliverMessage(errorMessage);
            }
        }

        // This flag is thread-static and marks the handler context for CheckIfCalledFromHandler.
        // It is restored at the end, so a delivery nested in a handler leaves the outer handler
        // marked; it is not restored if the release code throws.
        bool outerCalledFromHandler = calledFromHandler;
        calledFromHandler = true;
        if (deliveryFunctions.Count > 0) {
            // Handlers run on a snapshot outside the lock, so they may register or unregister
            // without disturbing this loop. An exception in one handler does not stop the rest; it
            // is logged unless the message is manager-to-manager.
            for (int i = 0; i < deliveryFunctions.Count; i++) {
                try {
                    deliveryFunctions[i](message);
                } catch (Exception ex) {
                    if (message.MessageType != MessageType.ManagerToManager)
                        log.Warn("Exception in Handler Delivery Function: " + ex);
                }
            }
        } else if ((message.MessageType != MessageType.PublishSubscribe &&
                    message.MessageType != MessageType.ManagerToManager)) {
            if (message.From != null) {
                var ex = new MessageException("Undeliverable message to service: " +
                                              message.ServicePath, MessageErrorCode.NoSuchService);

                var errorMessage = RawMessage.CreateResponse(message.From, null, ex);
                ((ICommMgrInternal) this).DeliverMessage(errorMessage);
            } else {
                log.Warn("Undeliverable message to " + message.DestinationNode + " - " + message.FullPath);
            }
        }

        if (message.Payload != null) {
            message.Payload.ReleaseReference();
            if (!message.PayloadReleased)
                message.Payload.DecrementReadOnly();
        }
        calledFromHandler = outerCalledFromHandler;
    }

    public void Publish(string topic, ArgMap payload)
    {
        localHand.Publish(topic, payload);
    }

    public void PublishLocal(string topic, ArgMap payload)
    {
        localHand.PublishLocal(topic, payload);
    }

    public ArgMap CallWait(string node, string servicePath, string opId, ArgMap payload, long timeoutMilliseconds)
    {
        return localHand.CallWait(node, servicePath, opId, payload, timeoutMilliseconds);
    }

    public void Call(string node, string servicePath, string opId, ArgMap payload)
    {
        localHand.Call(node, servicePath, opId, payload, null, null, 0);
    }

    public void Call(string node, string servicePath, string opId, ArgMap payload, CallErrorCallback errorCallback)
    {
        localHand.Call(node, servicePath, opId, payload, null, errorCallback, 0);
    }

    public void Call(string node, string servicePath, string opId, ArgMap payload, CallSuccessCallback callCallback,
                     CallErrorCallback errorCallback, TimeSpan timeout)
    {
        // The cast truncates fractional milliseconds: a timeout of 1.9 ms becomes 1.
        localHand.Call(node, servicePath, opId, payload, callCallback, errorCallback, (long)timeout.TotalMilliseconds);
    }

    public void Call(string node, string servicePath, string opId, ArgMap payload, CallSuccessCallback callCallback,
                     CallErrorCallback errorCallback, long timeoutMilliseconds)
    {
        localHand.Call(node, servicePath, opId, payload, callCallback, errorCallback, timeoutMilliseconds);
    }

    public event EventHandler<NodeConnectionEventArgs> NodeConnectionChanged;

    public void AddSubscriber(string topic, SubscriberCallback subscriberCallback)
    {
        localHand.AddSubscriber(topic, subscriberCallback);
    }

    public void AddLocalSubscriber(string topic, SubscriberCallback subscriberCallback)
    {
        localHand.AddLocalSubscriber(topic, subscriberCallback);
    }

    public void AddService(string serviceName, ServiceNoWaitCallback serviceCallback, ArgMap serviceRegistrationInfo)
    {
        localHand.AddService(serviceName, serviceCallback, serviceRegistrationInfo);
    }

    public void RemoveSubscriber(string topic, SubscriberCallback subscriberCallback)
    {
        localHand.RemoveSubscriber(topic, subscriberCallback);
    }
    
    public void RemoveLocalSubscriber(string topic, SubscriberCallback subscriberCallback)
    {
        localHand.RemoveLocalSubscriber(topic, subscriberCallback);
    }

    public void RemoveService(string serviceName, ServiceNoWaitCallback serviceCallback)
    {
        localHand.RemoveService(serviceName, serviceCallback);
    }

    #region private
    /// <summary>
    /// The process-wide instance. It is cleared by Dispose of that instance, after which Instance
    /// creates a new manager.
    /// </summary>
    private static ICommunicationManager defInstance; // Singleton w/ params
    /// <summary>
    /// With no existing instance, this creates one from a random GUID, so its node id differs from
    /// run to run.
    /// </summary>
    public static ICommunicationManager Instance {
        get {
            if (defInstance == null)
                CreateWithFixedId(null);
            return defInstance;
        }
    }

    /// <summary>
    /// Per thread: true only while DeliverMessageTo on this thread is invoking handlers.
    /// </summary>
    [ThreadStatic]
    private static bool calledFromHandler = false;

    /// <summary>
    /// Throws InvalidOperationException when the current thread is inside handler delivery. The
    /// message names the method that called this check, taken from stack frame 1, or "unknown" if
    /// it cannot be read; the same text is logged as an error first.
    /// </summary>
    internal void CheckIfCalledFromHandler()
    {
        if (calledFromHandler) {
            string callerName = "unknown";
            try {
                callerName = new StackFrame(1, true).GetMethod().Name;
            } catch (Exception) {
            }
            log.Error("Calling " + callerName + " from service or " +
                      "subscriber handler." +
                      "  Use the Call method, use the MService or MSubscriber class," +
                      " or switch to another thread to make the call.");
            throw new InvalidOperationException("Calling " + callerName + " from service or " +
                                                "subscriber handler." +
                                                "  Use the Call method, use the MService or MSubscriber class," +
                                                " or switch to another thread to make the call.");
        }
    }
    #endregion private

    #region dispose

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private bool disposed = false;

    /// <summary>
    /// The disposed flag is tested and set under lock(this), so only the first call does the work,
    /// and the rest runs outside that lock. Tables and callbacks are emptied under HandlerDictLock,
    /// so later deliveries find no handlers. The static slot is cleared only when it holds this
    /// manager, even when disposing is false.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        lock (this) {
            if (disposed)
                return;
            disposed = true;
        }

        if (disposing) {
            _disposingEWH.Set();

            lock (HandlerDictLock) {
                host2Handlers.Clear();
                topic2Handlers.Clear();

                // release all remaining events
                hostConnectHandlers = null;
                hostDisconnectHandlers.Clear();
                newTopicHandlers = null;
                removeTopicHandlers.Clear();
                NodeConnectionChanged = null;
            }

            if (localHand != null)
                localHand.Dispose();
            _disposingEWH.Close();
        }

        if (defInstance == this)
            defInstance = null;
    }
    #endregion dispose
}
}
