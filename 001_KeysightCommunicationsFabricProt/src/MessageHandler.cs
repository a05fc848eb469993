using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Net.Sockets;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Owns one link to a remote node: its status, the send thread and queue, echo keep-alives, and
    /// the host and topic list managers for that link. A closed handler cannot be restarted; a new
    /// one must be created.
    /// </summary>
    internal class MessageHandler : IDisposable
    {
        #region Diagnostic Counter
        //
        // The following variable, mhCount, is incremented for every message handler creation,
        // even if the message handler is closed before it is initialized.  This ensures that
        // for any point in time, there is only one message handler with any given number.
        //
        // It is incremented atomically, so handlers made at once on different threads get
        // different numbers.
        //
        private static int mhCount;
        #endregion

        #region Properties
        //
        // This counter is incremented each time a message handler is created, and thus provides
        // a unique ID within this communication manager.
        //
        internal int ConnectionNumber { get; private set; }

        //
        // ConnectionNumberString is the string form of ConnectionNumber used in diagnostic messages.
        //
        internal string ConnectionNumberString { get; private set; }

        //
        // Name is “Client MH #n” where n is the connection number when this message handler is a client.
        // Otherwise, “Server MH #n” is the name.
        //
        private string name;

        //
        // These properties indicate what is known about our correspondent.
        //
        internal string RemoteNodeId { get; private set; }
        /// <summary>
        /// The payload of the first connect received from the remote side; cleared on disconnect
        /// and passed along with every status change.
        /// </summary>
        private ArgMap remoteConnInfo;
        internal string RemoteAppName { get; private set; }

        #endregion

        #region Members
        private readonly Logger log;
        private ICommMgrInternal cm;
        private ArgMap hostMeta;
        private bool isServer;
        private IRemoteDeliveryHandler remoteHandler;
        private bool linkInitialized;
        private bool isClosed;
        private StatusEnum curStatus;
        private bool sendThreadStopping;
        private RemoteListMgr topicMgr;
        private RemoteListMgr hostMgr;
        /// <summary>
        /// Echo sequence numbers: nextEchoCnt is the next number to send and rcvdEchoCnt the last
        /// one answered. The link is closed when more than four echoes are outstanding.
        /// </summary>
        private long nextEchoCnt;
        /// <summary>
        /// Set when a connect must be sent even if the list managers report no local changes, such
        /// as on the first connect after linking.
        /// </summary>
        private bool need2SendCon;

        private bool clientReady;               // Client Sync has finished
        private readonly object statusLock = new object();   // Protects use of httpStatus, curStatus, rcvdEchoCnt
        private long rcvdEchoCnt = -1;           // Echo for this number has been received

        private readonly object qLock = new object();  // Protects use of sendQueue
        private readonly Queue<RawMessage> sendQueue = new Queue<RawMessage>();   // Queue of message to be sent
        private EventWaitHandle sendEWH = new EventWaitHandle(false, EventResetMode.AutoReset); // Wait handle for send wake-up

        #endregion

        #region Constructor, Start, and Close
        internal MessageHandler(ICommMgrInternal cm, bool isServer, IRemoteDeliveryHandler remoteHandler, Logger log)
        {
            RemoteNodeId = string.Empty;
            this.cm = cm;
            this.isServer = isServer;
            this.remoteHandler = remoteHandler;
            this.log = log;

            ConnectionNumber = Interlocked.Increment(ref mhCount) - 1;
            ConnectionNumberString = Convert.ToString(ConnectionNumber, CultureInfo.InvariantCulture);
            name = (isServer ? "Server" : "Client") + " MH #" + ConnectionNumberString;

            // Both managers send through doSend, so their traffic goes through the same queue and
            // send thread as every other message.
            this.topicMgr = new RemoteListMgr(name, false, this.doSend, cm);
            this.hostMgr = new RemoteListMgr(name, true, this.doSend, cm);
        }

        internal void Start()
        {
            if (isClosed)
                throw new InvalidOperationException("Attempt to call Start on closed MessageHandler");

            // The managers are registered with the communication manager before the change
            // handlers are attached, so registration is finished before local changes start waking
            // the send thread.
            cm.StartRemoteListManagerConnection(this.hostMgr.Start, this.topicMgr.Start);

            this.topicMgr.OnLocalChange += this.SetNeedToSendConnectMessage;
            this.hostMgr.OnLocalChange += this.SetNeedToSendConnectMessage;

            remoteHandler.SetStatus(curStatus, null);
            // Start clears the queue and resets the echo counters, so anything queued before Start
            // is dropped without its payload references being released.
            sendQueue.Clear();
            nextEchoCnt = 0;
            // rcvdEchoCnt = -1 with nextEchoCnt = 0 means nothing is outstanding: 0 > 4 + (-1) is
            // false.
            rcvdEchoCnt = -1;

            MThreadPool.QueueUserWorkItem(sendLoop,
                String.Format("MessageHandler Send {0} #{1}", isServer ? "Server" : "Client", this.ConnectionNumberString));
        }

        /// <summary>
        /// The requested status is routed through the state machine. From Connected this only
        /// reaches Disconnected; a second Close is needed to reach the closed states.
        /// </summary>
        internal void Close(StatusEnum status = StatusEnum.Closed)
        {
            setStatus(status);
        }
        #endregion

        #region Diagnostics

        private void LogMessage(LogLevel level, string format, params object[] args)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append("MH #" + this.ConnectionNumberString);
            buffer.Append(" [" + (this.RemoteAppName ?? "Unknown App") + "]: ");
            // Text without arguments is taken as it is, so braces from remote names or exception
            // messages are not read as format items.
            buffer.Append(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));

            log.Log(level, buffer.ToString());
        }


        #endregion

        #region Internal status management and API
        //
        // The status progression is:
        //    Connecting - At creation and after Start has been called.
        //    Connected - After connection has been established and authenticated.
        //       At this point, a <ConnectionChange> message is sent.
        //    Closed - After this message handler is shut down normally.  This may have been
        //       the result of a Close call, or an Error or AuthError, which essentially all
        //       indicate bad connection issues.  This implies that the connection must be
        //       rebuilt by creating a new message handler, which will do any needed retries.
        //    Disconnected - After the connection has been initialized and accepted, but
        //       then broken.  Depending on circumstances, The message handler may retry
        //       the connection, which results in status Connected.  If retries are not
        //       done or are unsuccessful, the status value may be “upgraded” to Closed,
        //       Error, or AuthError.
        //
        // The Close function is the normal shutdown function.
        //    - To shut down disconnected or connecting message handlers, this function
        //       changes curStatus to Closed.
        //    - If a connection is active, this function calls doDisconnect to send a
        //       close to the remote CM.
        //
        // The doClose function shuts down the message handler and does some other cleanup.
        // This function is executed at the thread of the send iteration or whatever other
        // iteration is interrupted by remote close during connection or setup.
        //

        //
        // The setStatusLocked function changes the curStatus variable appropriately
        // based on the kind of change being requested.
        // If this change causes the message handler to transition to Connected or a
        // closed state, this function takes appropriate action.
        // This function is used only by Disconnect/Close processing (not by internal
        // Connect).
        //

        private void setStatus(StatusEnum newStatus)
        {
            // curStatus is read here outside statusLock, so the logged "from" value may already be
            // stale.
            if (log.IsDebugEnabled)
                LogMessage(LogLevel.Debug, "setStatus from " + curStatus + " to " + newStatus);

            // The loop runs until curStatus equals newStatus. From Connected, a request for Closed
            // first moves to Disconnected, reports that, and then moves on to Closed on the next
            // pass. Each pass reports the current status to remoteHandler.
            while (true)
            {
                lock (statusLock)
                {
                    // The loop ends only here. Any switch path that leaves curStatus unequal to
                    // newStatus and unchanged would make this loop spin forever.
                    if (curStatus == newStatus)
                        break;

                    switch (curStatus)
                    {
                        case StatusEnum.Connecting:
                            switch (newStatus)
                            {
                                case StatusEnum.Connected:
                                    this.curStatus = StatusEnum.Connected;
                                    break;

                                case StatusEnum.Closed:
                                case StatusEnum.Error:
                                case StatusEnum.AuthError:
                                    this.curStatus = newStatus;
                                    // doClose runs while statusLock is held. Any callback it makes
                                    // that calls setStatus again on another thread will block
                                    // until it returns.
                                    doClose(this.curStatus);
                                    break;

                                case StatusEnum.Disconnected:
                                    this.curStatus = newStatus;
                                    break;

                                default:
                                    throw new InvalidOperationException("Invalid MessageHandler status change: from " + curStatus + " to " + newStatus);
                            }
                            break;

                        case StatusEnum.Connected:

                            switch (newStatus)
                            {
                                case StatusEnum.Disconnected:
                                case StatusEnum.Closed:
                                case StatusEnum.Error:
                                case StatusEnum.AuthError:
                                    // A Connected link always passes through Disconnected first.
                                    // The outer loop then applies the requested closed status from
                                    // the Disconnected state.
                                    this.curStatus = StatusEnum.Disconnected;
                                    this.doDisconnect();
                                    break;

                                default:
                                    throw new InvalidOperationException("Invalid MessageHandler status change: from " + curStatus + " to " + newStatus);
                            }
                            break;

                        case StatusEnum.Disconnected:
                            switch (newStatus)
                            {
                                case StatusEnum.Connected:
                                    this.curStatus = StatusEnum.Connected;
                                    break;

                                case StatusEnum.Closed:
                                case StatusEnum.Error:
                                case StatusEnum.AuthError:
                                    this.curStatus = newStatus;
                                    this.doClose(this.curStatus);
                                    break;

                                default:
                                    throw new InvalidOperationException("Invalid MessageHandler status change: from " + curStatus + " to " + newStatus);
                            }
                            break;

                        // Once closed, the status can be relabelled among the terminal values
                        // without running doClose again; isClosed is also the guard inside
                        // doClose.
                        case StatusEnum.Closed:
                        case StatusEnum.Error:
                        case StatusEnum.AuthError:
                            this.curStatus = newStatus;
                            break;
                    }
                }

                // This is called outside statusLock, so the status reported may already have been
                // changed by another thread.
                if (this.remoteHandler != null)
                    this.remoteHandler.SetStatus(this.curStatus, this.remoteConnInfo);
            }
        }

        /// <summary>
        /// Removes what initializeConnection registered, so the handler can link again if a new
        /// connect arrives. Server and client roles undo different registrations.
        /// </summary>
        private void doDisconnect()
        {
            clientReady = false;
            this.remoteConnInfo = null;

            this.hostMgr.Disconnect();
            this.topicMgr.Disconnect();

            if (this.isServer)
            {
                this.cm.RemoveTopicHandler("/m/forceClose", this.name, this.forceCloseHandler);
            }
            else
            {
                // The client also clears the node id that initializeConnection stored on the
                // communication manager.
                this.cm.RemoveHostHandler(this.cm.RemoteNode, this.name, this.doSend);
                ((CommunicationManager)this.cm).RemoteNodeId = null;
            }
            this.linkInitialized = false;
        }

        private void doClose(StatusEnum closeStatus)
        {
            // isClosed is tested and set under lock(this), so the cleanup below runs at most once
            // even when several paths close at the same time.
            lock (this)
            {
                if (isClosed)
                    return;
                isClosed = true;
            }

            // This must be set before the queue is drained so the send loop stops once it finds
            // the queue empty.
            sendThreadStopping = true;          // Don't let sends resume
                                                // Drain the message queue
            lock (this.qLock)
            {
                while (this.sendQueue.Count > 0)
                {
                    RawMessage queuedMessage = this.sendQueue.Dequeue();
                    if (queuedMessage != null && queuedMessage.Payload != null)
                    {
                        // Reduce the reference count and read-only count as needed
                        queuedMessage.Payload.ReleaseReference();
                        // Each queued payload got one AddReference and one IncrementReadOnly in
                        // doSend. Both must be undone for every message dropped here.
                        queuedMessage.Payload.DecrementReadOnly();
                    }
                }
            }

            // Ensure that the send thread wakes up and notices the changes we've done.
            // If the send thread is at the end of its processing, it won't notice the stop,
            // and won't clear the sendQueue.  This is what the following operation is meant to do.

            this.doSend(null);

            // RemoteNodeId becomes null here. forceCloseHandler calls RemoteNodeId.Equals, so it
            // would throw if it ran after this point.
            RemoteNodeId = null;

            // Unregister with CMs and clean up.
            this.cm.CloseRemoteListManagerConnection(this.hostMgr.Close, this.topicMgr.Close);

            // This must be last so that no new cancelAll messages come in
            if (this.remoteHandler != null)
                this.remoteHandler.SetStatus(closeStatus, this.remoteConnInfo);
            // These fields are nulled after the final status report. Later calls to members that
            // use cm or the managers without a null check will throw.
            this.topicMgr = null;
            this.hostMgr = null;
            this.remoteHandler = null;
            this.cm = null;

            LogMessage(LogLevel.Debug, "Closed");
        }
        #endregion

        #region Client Linkage
        //
        // Connect called by masterThread, so no concurrency conflicts
        //
        internal void Connect()
        {
            // hostMeta is fetched fresh on every Connect, and the local node id is added while
            // holding the lock, so a concurrent doClose cannot clear cm in between.
            this.hostMeta = CommEnvironment.GetEnvironment();
            lock (this)
            {
                if (isClosed) return;
                hostMeta["id"] = this.cm.LocalNodeId;
            }

            // Clears the stop flag so the send loop can run again after a link is made.
            sendThreadStopping = false;
            if (!isServer)
                sendInitialConnect();
        }

        /// <summary>
        /// Holds qLock so the flags are set together with respect to GetConnectMessage, which reads
        /// and clears need2SendCon under the same lock.
        /// </summary>
        private void sendInitialConnect()
        {
            lock (this.qLock)
            {
                if (isClosed)
                    return;

                this.hostMgr.Connect();
                this.topicMgr.Connect();

                // Treats all earlier echoes as answered, so the timeout count restarts from zero
                // outstanding. For example, with nextEchoCnt = 7 this sets rcvdEchoCnt to 6.
                this.rcvdEchoCnt = this.nextEchoCnt - 1L;
                this.need2SendCon = true;
                this.clientReady = true;

                this.SetNeedToSendConnectMessage();

            }
        }

        /// <summary>
        /// Builds a connect message only when one is needed: on the first send after
        /// sendInitialConnect, or when a list manager reports local changes. Otherwise it returns
        /// null.
        /// </summary>
        private RawMessage GetConnectMessage()
        {
            // It this is the first call, we need to send the connect message.
            // Otherwise, we send the connect message only if changes since the last
            // connect have taken place.
            ArgMap cP = new ArgMap(this.hostMeta);
            bool connectPending = false;

            lock (qLock)
            {
                connectPending = need2SendCon;
                need2SendCon = false;
            }

            // The managers may already be null after doClose, so each is checked before its
            // changes are read.
            bool needConnect = hostMgr == null ? false : hostMgr.GetLocalChangesPayload(cP);
            // The call to topicMgr comes first in the || so its changes are always collected into
            // cP, even when hostMgr already reported changes.
            needConnect = ((topicMgr == null ? false : topicMgr.GetLocalChangesPayload(cP)) || needConnect);

            // Only send a connect if there is something to report or
            // we haven't yet sent one.
            if (!(needConnect || connectPending))
                return null;

            // Gives the connect payload the same reference and read-only hold that doSend gives
            // queued messages, because the finally block in sendLoop releases both.
            cP.AddReference();
            cP.IncrementReadOnly();

            return RawMessage.CreateMMessage("connect", cP);
        }

        #endregion

        #region Disconnection API
        //
        // We're received a disconnect, so shut down
        //
        internal void Disconnect(DisconnectError errCode)
        {
            StatusEnum status;

            // Maps the transport error to a status. UnableToConnect, JsonFailure and Disconnected
            // are treated as possibly recoverable; any code not listed here becomes Error.
            switch (errCode)
            {
                case DisconnectError.AuthenticationFailed:
                    status = StatusEnum.AuthError;
                    break;
                case DisconnectError.UnableToConnect:
                case DisconnectError.JsonFailure:
                case DisconnectError.Disconnected:
                    status = StatusEnum.Disconnected;
                    break;
                case DisconnectError.Closed:
                    status = StatusEnum.Closed;
                    break;
                default:
                    status = StatusEnum.Error;
                    break;
            }

            //
            // Update connection interested parties
            //
            if (cm != null)
            {
                // The ConnectionChange event is published on a pool thread. cm is read again
                // inside the callback because doClose may have set it to null by the time the work
                // runs.
                MThreadPool.QueueUserWorkItem(delegate
                {
                    ICommunicationManager my_cm = cm;

                    if (my_cm == null)
                        return;

                    ArgMap m = new ArgMap();
                    m["disconnect"] = RemoteNodeId;
                    m["errorCode"] = (int)errCode;
                    m["mhStatus"] = status.ToString();
                    my_cm.Publish("<ConnectionChange>", m);
                });
            }
            setStatus(status);
        }
        #endregion

        #region Core operation: delivery messages from remote nodes and send to remote nodes.
        #region Message Handling from Remote Source
        //
        // We've received a message from a remote app, so process it according to 
        // the message type. Note that the connection isn't usable until the /m/connect
        // has been received and processed (and the return message sent as appropriate).
        //
        internal void deliverMessage(RawMessage message)
        {
            // Messages that are not manager-to-manager, or that name a destination node, are
            // forwarded to the communication manager. These are only accepted once the link has
            // been initialized.
            message.addTimestamp("TEP#", this.ConnectionNumberString, " receiving");

            // Manager-to-manager messages with no destination node are handled here by service
            // name.
            if (message.MessageType != MessageType.ManagerToManager || message.DestinationNode.Length > 0)
            {
                if (!this.linkInitialized)
                {
                    throw new InvalidOperationException("Message received during initialization is not an M message");
                }

                try
                {
                    message.MessageHandlerName = name;
                    this.cm.DeliverMessage(message);
                }
                catch (Exception ex)
                {
                    this.log.Warn("Error delivering message: ServicePath=" + message.ServicePath + ", error=" + ex.Message);
                }
            }
            else
            {
                string service = message.ServiceName;

                switch (service)
                {
                    case "connect":
                        {
                            bool initialConnect = false;
                            // Every connect, not only the first, refreshes the remote application
                            // name and applies the topic and host add and remove lists.
                            this.RemoteAppName = message.Payload.GetString("appName");

                            if (!this.linkInitialized)
                            {
                                // The first connect must carry "id". Without it the link is
                                // refused by throwing before anything is registered.
                                this.RemoteNodeId = (string)message.Payload["id"];
                                if (this.RemoteNodeId == null)
                                    throw new InvalidOperationException("Missing remote host id on 1st connect");
                                this.remoteConnInfo = message.Payload;
                                this.initializeConnection();
                                LogMessage(LogLevel.Info, "Connected, remote cm=" + this.RemoteNodeId);
                                initialConnect = true;
                            }

                            ArgMap m = message.Payload;
                            this.topicMgr.updateRemoteItems((ArgList)m["addTopics"], (ArgList)m["rmTopics"]);
                            this.hostMgr.updateRemoteItems((ArgList)m["addHosts"], (ArgList)m["rmHosts"]);

                            if (initialConnect)
                            {
                                // Connected is set only after the remote lists have been applied,
                                // so listeners see a fully populated link.
                                this.setStatus(StatusEnum.Connected);
                            }
                        }
                        break;

                    case "echo":
                        {
                            // The echo payload is changed in place and sent back. An echo sent
                            // with From is answered as a response; otherwise the reply goes to
                            // /m/echoReply.
                            message.Payload["echoHostDns"] = Dns.GetHostName();
                            Assembly entry = Assembly.GetEntryAssembly();
                            if (entry != null)
                                message.Payload["echoProg"] = entry.ManifestModule.Name;
                            RawMessage rep;

                            if (message.From != null)
                            {
                                rep = RawMessage.CreateResponse(message.From, message.Payload);
                            }
                            else
                            {
                                rep = RawMessage.CreateMMessage("echoReply", message.Payload);
                            }
                            doSend(rep);
                        }
                        break;

                    case "echoReply":
                        {
                            if (message.Payload.ContainsKey("echoNum"))
                            {
                                // The value is taken without checking that echo numbers only
                                // increase. An old or repeated reply can move the count backwards.
                                rcvdEchoCnt = message.Payload.GetLong("echoNum");
                            }
                        }
                        break;

                    case "log":
                        {
                            try
                            {
                                this.cm.DeliverMessage(message);
                            }
                            catch (Exception ex)
                            {
                                this.log.Warn("Error delivering log message: ServicePath=" + message.ServicePath + ", error=" + ex.Message);
                            }
                        }
                        break;

                    default:
                        {
                            this.LogMessage(LogLevel.Error, "Unknown /m service: " + message.ServiceName);
                        }
                        break;
                }
            }
        }

        //
        // Link Initialization code.
        //
        //       This function is to be called on the 1st receipt of an “/mm/connect” message,
        //       since CMs are unusable unless connections are initialized.
        //
        private void initializeConnection()
        {
            // Close any earlier message handler connectd to the connect manager.
            if (this.isServer)
            {
                RawMessage forceClose = RawMessage.CreateMMessage("forceClose",
                    new ArgMap { { "remoteId", this.RemoteNodeId } });

                //
                // This delivery needs to be local, rather than to all handlers, to avoid
                // confusion with the new connection attempt.
                //
                this.cm.DeliverMessage(forceClose);
            }

            // This is set before the server's reply connect is queued, so messages that follow on
            // this link are accepted.
            this.linkInitialized = true;

            //A CM sends its connect in response to receiving a connect from a remote CM
            if (this.isServer)
            {
                this.sendInitialConnect();
            }
            else
            {
                ((CommunicationManager)this.cm).RemoteNodeId = this.RemoteNodeId;
            }
            // The remote node itself is added as a reachable host on this link.
            this.hostMgr.updateRemoteItems(new ArgList { RemoteNodeId }, null);

            //
            // Publish a connection changed message
            //
            if (this.isServer)
            {
                this.cm.AddTopicHandler("/m/forceClose", this.name, this.forceCloseHandler);
            }
            else
            {
                this.cm.AddHostHandler(this.cm.RemoteNode, this.name, this.doSend);
            }
            ArgMap pVal = new ArgMap();
            pVal["connect"] = RemoteNodeId;
            cm.Publish("<ConnectionChange>", pVal);

            LogMessage(LogLevel.Debug, "Connection established");
        }

        //
        //       This function is called to deal with forced closure when a new connection to a given CM
        //       exists (possibly from a different IP or port), which will generate a force close to the old.
        //       The old link manager must be invalidated to ensure the new one will function correctly.
        //
        private void forceCloseHandler(RawMessage message)
        {
            string remoteCMid = message.Payload.GetString("remoteId", null);
            // Only the handler whose remote id matches closes. The new handler, which is not yet
            // registered for /m/forceClose, is not affected.
            if (RemoteNodeId.Equals(remoteCMid))
            {
                LogMessage(LogLevel.Info, "Closing due to new connection.");
                Close(StatusEnum.Closed);
            }
        }
        #endregion

        #region Send to Remote Node
        //
        // Send a message to the remote node.
        //
        private void doSend(RawMessage message)
        {
            // A message that arrived through this handler is not sent back over it.
            if (message != null && name.Equals(message.MessageHandlerName))
            {
                // Don't do do-nothing loopbacks.
                return;
            }

            // Apparently disaster ensues because this and other processors ended up
            // seeing a different dictionary than had been sent or something.
            if (message != null && message.Payload != null)
            {
                // note that if 'Add' fails, no increment will take place
                message.Payload.AddReference();
                // Also mark it as read-only, so it doesn't get changed because of the reference
                message.Payload.IncrementReadOnly();
            }
            lock (qLock)
            {
                // A null entry is allowed and only serves to wake the send loop.
                sendQueue.Enqueue(message);
            }
            // The event is signalled outside qLock so a woken send loop does not block on the
            // lock.
            sendEWH.Set();
        }

        //
        // Inform the TCP Endpoint/send thread that a message or some other changed (like the CM list)
        // needs to be sent.  Must be done outside the lock to avoid deadlock.
        //
        private void SetNeedToSendConnectMessage()
        {
            sendEWH.Set();
        }


        //
        // sendLoop needs to be on its own thread so that socket connect doesn't delay incoming comms which is
        // fundamentally important for using more than one connect manager.
        //
        // The loop (the method) is started (by “MThreadPool.QueueUserWorkItem”) after the
        // completion of TCP connection, authentication and other setup—that is, either on the accepting thread
        // or during masterthread processing.
        //
        private void sendLoop()
        {
            // Send loop is only terminated by closure of TcpEndpoint.
            try
            {
                // Runs on a pool thread until stopped. On each pass it sends a connect message if
                // one is pending, otherwise one queued message, otherwise it waits up to 5 seconds
                // and, on timeout, sends an echo.
                bool stopping = false;

                do
                {
                    // The performance of this loop is important, since it is the core processing loop
                    // for the CM in terms of handling traffic.
                    RawMessage thisMsg = null;

                    // The flag is read before the queue is checked. A message found in the queue
                    // clears it, so the queue is drained before the loop exits.
                    stopping = sendThreadStopping;          // Evaluated after a sendEWH.Wait cycle returns

                    try
                    {
                        if (this.clientReady)
                            thisMsg = GetConnectMessage();

                        // Wait until either the sendEWH is signaled or the queue isn’t empty
                        // but only when the connect message has been sent.
                        if (thisMsg == null)
                        {
                            lock (qLock)
                            {
                                if (sendQueue.Count > 0)
                                {
                                    Debug.Assert(thisMsg == null);
                                    thisMsg = sendQueue.Dequeue();
                                    stopping = false;   // Send anything that has been queued, even if stopping
                                }
                            }
                        }

                        if (stopping)
                            break;

                        if (thisMsg == null)
                        {
                            // Only wait if the connect message has been sent.
                            if (!sendEWH.WaitOne(5000))
                            {
                                // timeout
                                if (this.clientReady)
                                {
                                    // More than four unanswered echoes closes the link. For
                                    // example, with rcvdEchoCnt = 2 the link closes once
                                    // nextEchoCnt reaches 7, which at one echo per idle 5-second
                                    // wait is about 25 seconds of silence.
                                    if (this.nextEchoCnt > 4 + this.rcvdEchoCnt)
                                    {
                                        // We never got the echo reply, so close the connection
                                        this.remoteHandler.CloseLink();
                                        this.log.Error("Connection CLOSED due to echo timeout");
                                    }
                                    else
                                    {
                                        this.log.Trace("Sending echo message");
                                        this.doSend(RawMessage.CreateMMessage("echo",
                                            new ArgMap { { "echoNum", this.nextEchoCnt++ } }));
                                    }
                                }
                            }
                            // Nothing was taken from the queue on this pass, so the finally block
                            // releases nothing.
                            continue;
                        }

                        // Before the client is ready, messages are not sent. A message with a
                        // sender is answered with a Disconnected error, and any other message is
                        // dropped.
                        if (!this.clientReady)
                        {
                            string returnTo = thisMsg.From;
                            if (returnTo != null)
                            {
                                MessageException mE = new MessageException("No connection to: " + thisMsg.ServicePath,
                                    MessageErrorCode.Disconnected);
                                RawMessage respMsg = RawMessage.CreateResponse(returnTo, null, mE);
                                this.cm.DeliverMessage(respMsg);
                            }
                        }
                        else
                        {
                            thisMsg.addTimestamp("TEP#", this.ConnectionNumberString, " sending");

                            // Let MessageHandler or other user determine best transport based on contents. Changed to
                            // ArgMap and added some support in the TCPEndpoint for the legacy support.
                            ArgMap pub = thisMsg.ToRemoteMessage(this.cm.LocalNodeId, this.RemoteNodeId);
                            // The ids used here are read at send time, so messages queued before
                            // linking go out with the ids known when they are sent.
                            this.remoteHandler.DeliverMessageToRemote(pub);
                        }
                    }
                    catch (SocketException se)
                    {
                        // A send failure is reported back to the caller only for service requests
                        // with a sender; other messages are dropped.
                        if (thisMsg != null && thisMsg.MessageType == MessageType.ClientServer && thisMsg.From != null)
                        {
                            MessageException mE = new MessageException(se.Message, MessageErrorCode.Disconnected);
                            RawMessage respMsg = RawMessage.CreateResponse(thisMsg.From, null, mE);
                            this.cm.DeliverMessage(respMsg);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (this.log.IsErrorEnabled)
                        {
                            this.log.Error("#### Error sending message: ");
                            if (thisMsg != null)
                                this.log.Error("#### " + thisMsg.ToString());
                            this.LogMessage(LogLevel.Error, ex.Message + " -- \n" + ex.StackTrace);
                        }
                        if (thisMsg != null && thisMsg.MessageType == MessageType.ClientServer && thisMsg.From != null)
                        {
                            MessageException mE = new MessageException(ex.Message, MessageErrorCode.Disconnected);
                            RawMessage respMsg = RawMessage.CreateResponse(thisMsg.From, null, mE);
                            this.cm.DeliverMessage(respMsg);
                        }
                    }
                    finally
                    {
                        //
                        // Normal (or exception reporting) completion of a message:
                        // release the payload from application use.
                        //
                        thisMsg?.Payload?.ReleaseReference();
                        thisMsg?.Payload?.DecrementReadOnly();
                    }
                } while (!stopping);

            }
            catch (Exception ex)
            {
                log.Error("Error in sendLoop: " + ex.Message);
            }
        }
        #endregion
        #endregion

        #region Disposable related methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the wake-up event is released. Dispose does not close the link or stop the send
        /// loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && this.sendEWH != null)
            {
                this.sendEWH.Close();
                this.sendEWH = null;
            }
        }
        #endregion

        internal enum StatusEnum
        {
            Connecting = 0,
            Connected = 1,
            Disconnected = 2,
            /// <summary>
            /// The terminal states are 100 and above, well apart from the link states below them.
            /// </summary>
            Closed = 100,
            Error = 200,
            AuthError = 201,
        }
    }
}
