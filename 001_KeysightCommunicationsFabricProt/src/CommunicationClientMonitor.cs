/*
 * Keeps one client connection going: the constructor creates a MessageHandler and queues
 * MonitorConn on a pool thread, which asks the notifier for an ICommunicationIO, initializes it
 * with this object as its event sink, and waits for the link to close before retrying with a
 * growing delay. The IO layer calls back through the ICommunicationNotifier methods, which set two
 * wait handles and pass traffic and state to the MessageHandler. The MessageHandler sends through
 * DeliverMessageToRemote and reports through SetStatus, which calls the notifier. Close sets
 * stopping, ending the loop after the current link closes.
 */
using System;
using System.Text;
using Keysight.CommunicationsFabric.Protocol;
using System.Globalization;
using System.Threading;
using System.ComponentModel;

namespace Keysight.CommunicationsFabric.Protocol
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class CommunicationClientMonitor : IRemoteDeliveryHandler, ICommunicationNotifier
    {
        private ArgMap _ioParameters;
        private ICommMgrInternal cm;

        private ICommunicationIO commIo;
        private ICommunicationClientMonitorNotifier connNotifier;
        private Logger log;

        private bool linkConnected;

        private bool stopping;
        /// <summary>
        /// startedEWH is set when a link comes up or an attempt fails, closedEWH when it goes down;
        /// both are manual-reset and reset at the start of each attempt.
        /// </summary>
        EventWaitHandle startedEWH = new EventWaitHandle(false, EventResetMode.ManualReset);
        EventWaitHandle closedEWH = new EventWaitHandle(false, EventResetMode.ManualReset);


        /// <summary>
        /// Reconnect delay in milliseconds: MonitorConn adds 200 per attempt up to 15000, and each
        /// received message subtracts 10, down to -210.
        /// </summary>
        private long timeoutDelay = 0;

        // For debug logs: use a unique number for each instance
        private static int tepNumCounter;
        private int tepNum;

        private MessageHandler messageHandler;


        public CommunicationClientMonitor(ICommunicationManager manager, ArgMap parameters, ICommunicationClientMonitorNotifier notifier)
        {
            cm = (ICommMgrInternal)manager;
            _ioParameters = parameters;
            connNotifier = notifier;
            // Each instance takes the next counter value for its logger name, so the second one
            // logs as CCM #2.
            tepNumCounter++;
            tepNum = tepNumCounter;
            log = LogManager.GetLogger("CCM #" + Convert.ToString(tepNum, CultureInfo.InvariantCulture));

            messageHandler = new MessageHandler(cm, false, this, log);

            // Attempts begin inside the constructor, so the notifier can be called on the pool
            // thread before the constructor returns.
            StartConnect();
        }



        void ICommunicationNotifier.OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters) {
            OnConnectionEstablished(io, connectionParameters);
        }

        protected void OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters)
        {
            // Setting startedEWH releases MonitorConn's 60-second start wait; the security
            // exchange then runs through the MessageHandler.
            lock (this) {
                startedEWH.Set();
                linkConnected = true;
                // Call messageHandler connect -- start the security exchange
                messageHandler.Connect();
            }
        }

        void ICommunicationNotifier.OnMessageReceived(ArgMap message) {
            OnMessageReceived(message);
        }

        protected void OnMessageReceived(ArgMap message)
        {
            // Messages arriving before connect or after disconnect are dropped.
            if (!linkConnected)
                return;
            // From 0, each message lowers the delay by 10; the 21st leaves it at -210, where it
            // stops, and the next attempt then skips the sleep.
            if (timeoutDelay >= -200)
                timeoutDelay -= 10;

            RawMessage rawMessage = new RawMessage(message, cm.LocalNodeId);
            messageHandler.deliverMessage(rawMessage);
        }

        void ICommunicationNotifier.OnConnectionDisconnect(DisconnectError errCode, String reason) {
            OnConnectionDisconnect(errCode, reason);
        }

        protected void OnConnectionDisconnect(DisconnectError errCode, String reason)
        {
            if (log.IsInfoEnabled) {
                log.Info(string.Format(CultureInfo.InvariantCulture, "Disconnect: {0} ({1})", reason, errCode));
            }
            // A Closed code from the IO layer is passed to the MessageHandler as Disconnected.
            if(errCode == DisconnectError.Closed)
                errCode = DisconnectError.Disconnected;
            lock (this) {
                if (messageHandler != null) {
                    messageHandler.Disconnect(errCode);
                }

                linkConnected = false;
                // closedEWH lets MonitorConn move on to reconnect, and startedEWH releases a start
                // wait still pending when the link drops before coming up.
                closedEWH.Set();
                startedEWH.Set();
                commIo = null;

            }

        }

        void IRemoteDeliveryHandler.CloseLink() {
            // commIo is copied first because OnConnectionDisconnect can set it to null on another
            // thread between the check and the call.
            ICommunicationIO lcio = commIo;
            if (lcio != null) {
                lcio.Close();
            }
        }

        /**
         * Called on initial connection request
         */
        private void StartConnect() {
            if (stopping)
                return;

            // Start the MessageHandler to handle input and output
            messageHandler.Start();

            // Create a monitor thread to handle automatic reconnection and timeouts
            MThreadPool.QueueUserWorkItem(MonitorConn, "CCM.startThread");
        }

        /// <summary>
        /// Each pass sleeps, grows the delay, creates and initializes an IO, waits up to 60 s for
        /// it to start (closing it otherwise), then blocks until it closes. The first pass sleeps 0
        /// ms, the second 200, the third 400, up to 15000.
        /// </summary>
        protected void MonitorConn() {
            MessageHandler.StatusEnum reason = MessageHandler.StatusEnum.Closed;
            do {
                // wait timeoutDelay before starting
                if (timeoutDelay > 0) {
                    Thread.Sleep((Int32)timeoutDelay);
                }
                if (timeoutDelay < 15000)
                    timeoutDelay += 200;

                if (stopping)
                    break;

                try {
                    log.Info("Attempting connection");
                    startedEWH.Reset();
                    closedEWH.Reset();
                    commIo = connNotifier.GetCommunicationIO(this._ioParameters);
                    ICommunicationIO lcio = commIo;
                    if (lcio == null) {
                        log.Error("Unable to get CommIo");
                        throw new CommunicationIOException(DisconnectError.UnableToConnect, String.Empty);
                    }
                    if (stopping)
                        break;
                    lcio.Init(_ioParameters, this);
                } catch(CommunicationIOException e){
                    // Setting both handles lets the waits below fall through, so the next attempt
                    // follows right after the backoff.
                    startedEWH.Set();
                    closedEWH.Set();
                    log.Error("Exception creating connection", e);
                    switch (e.ErrorCode) {
                        case DisconnectError.UnableToConnect:
                        case DisconnectError.HostUnavailable:
                        case DisconnectError.InvalidConfiguration:
                            ((IRemoteDeliveryHandler)this).CloseLink();
                            // Fallback returns false on every path, so these three codes end the
                            // loop and the MessageHandler is closed with status Error.
                            bool ok = Fallback();
                            if (!ok)
                            {
                                // permanent error
                                reason = MessageHandler.StatusEnum.Error;
                                stopping = true;
                            }
                            break;
                        case DisconnectError.Error:
                            break;
                        case DisconnectError.Disconnected:
                            break;
                    }
                } catch (Exception e) {
                    startedEWH.Set();
                    closedEWH.Set();
                    log.Error("Exception creating connection", e);
                }
                // If neither connect nor disconnect is reported within 60 s, the link is closed so
                // the attempt can end.
                if (!CommunicationUtilities.WaitOne(startedEWH, 60000)) {
                    ((IRemoteDeliveryHandler)this).CloseLink();
                }

                while (!CommunicationUtilities.WaitOne(closedEWH, 600000)) ;
            } while (!stopping);
            messageHandler.Close(reason);
        }

        private bool Fallback()
        {
            String hostport = _ioParameters.GetString("hostport", "local://");
            int p = hostport.IndexOf(':');
            if (p < 0) return false;
            string prot = hostport.Substring(0, p + 1);
            if(prot == "local:") {
            }
            if (prot == "tcp:") {
            }
            if (prot == "pipe:") {
            }
            return false;
        }

        public void Close() {
            // MonitorConn leaves its loop once its closed wait ends and then closes the
            // MessageHandler.
            log.Warn("Stopping due to close");
            stopping = true;
            ((IRemoteDeliveryHandler)this).CloseLink();
        }



        void IRemoteDeliveryHandler.DeliverMessageToRemote(ArgMap message)
        {
            ICommunicationIO lcio = commIo;
            // Sends are dropped silently while the link is down.
            if (!linkConnected || lcio == null)
                return;
            lcio.SendMessage(message);
        }

        void IRemoteDeliveryHandler.SetStatus(MessageHandler.StatusEnum status, ArgMap connInfo)
        {
            log.Debug("Status=" + status.ToString());
            // Connected calls OnConnected; Disconnected, AuthError, Closed and Error call
            // OnDisconnected with Disconnected, AuthenticationFailed, Closed and Closed; any other
            // status is only logged.
            switch (status) {
            case MessageHandler.StatusEnum.Connected:
                if (connNotifier != null)
                {
                    connNotifier.OnConnected(connInfo);
                }
                break;

            case MessageHandler.StatusEnum.Disconnected:
                if (connNotifier != null)
                {
                    connNotifier.OnDisconnected(DisconnectError.Disconnected, "Disconnected");
                }
                break;
            case MessageHandler.StatusEnum.AuthError:
                if (connNotifier != null)
                {
                    connNotifier.OnDisconnected(DisconnectError.AuthenticationFailed, "Authentication failure");
                }
                break;
            case MessageHandler.StatusEnum.Closed:
            case MessageHandler.StatusEnum.Error:
                if (connNotifier != null)
                {
                    connNotifier.OnDisconnected(DisconnectError.Closed, "Closed");
                }
                break;

            }
        }
    }
}
