using System;
using System.Text.RegularExpressions;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
#if LIBLOG
using Log = Keysight.CommunicationsFabric.Utilities.Logger;
#endif

namespace Keysight.CommunicationsFabric.Protocol {
    /// <summary>
    /// Manages the singleton connection to another node on the network.
    /// 
    /// <para>Typical use of <c>RemoteConnection</c> is something like :</para>
    /// 
    /// <code>
    /// RemoteConnection.OnConnectionStatusChanged += ...
    /// RemoteConnection.EstablishAndWait(5000, "host.example:9876", null, null);
    /// </code>
    /// </summary>
    public class RemoteConnection : ICommunicationClientMonitorNotifier {
        /// <summary>
        /// The singleton instance of the remote connection.  
        /// </summary>
        private static RemoteConnection singleton;
        #region static_members

        static object singletonLock = new object();

        static ConnectionStatus curStatus = ConnectionStatus.Disconnected;

        #region events

        /// <summary>
        ///All clients monitoring status on this connection receive ConnectionStatusEventArgs in this event callback.
        ///
        /// <para>
        ///When an event handler is added, the current status of the connection is sent 
        ///to the handler.
        /// </para>
        /// </summary>
        public static event EventHandler<ConnectionStatusEventArgs> OnConnectionStatusChanged {
            add {
                ConnectionStatus newStatus;
                lock(typeof(RemoteConnection)) {
                    statusHandlers += value;
                    newStatus = curStatus;
                }
                value(typeof(RemoteConnection), new ConnectionStatusEventArgs(newStatus, DisconnectError.None, null));
            }

            remove {
                lock(typeof(RemoteConnection)) {
                    statusHandlers -= value;
                }
            }
        }
        #endregion events
        #endregion static_members

        #region object_members

        /// <summary>
        /// A logger
        /// </summary>
        Logger log;

        /// <summary>
        /// The remote host and port
        /// </summary>
        string hostport;
        
        /// <summary>
        /// A regex for the host:port pattern
        /// </summary>
        Regex hostPortRe = new Regex("^[a-zA-Z0-9][a-zA-Z0-9.-]*:[0-9]+$");

        /// <summary>
        /// Key-value pairs for options
        /// </summary>
        ArgMap opts = new ArgMap();

        CommunicationClientMonitor ccm;

        MessageHandler.StatusEnum lastStatus;

        private EventWaitHandle ccmClosedEWH = new EventWaitHandle (false, EventResetMode.ManualReset);

        object statusLock = new Object();
        /// <summary>
        /// Signaled when connected... used to do a blocking wait for connection
        /// </summary>
        EventWaitHandle initialConnectedEWH = new EventWaitHandle (false, EventResetMode.ManualReset);

        ICommMgrInternal cm;
        bool usingPipe = false;
        bool lastSuccessfulWasPipe = false;

        #endregion object_members

        private RemoteConnection() {
        }

        /// <summary>
        /// Initialize the remote connection.  Defaults to use the global
        /// CommunicationManager singleton.
        ///
        /// <para>
        /// Establish uses the communicationManager passed in (which must be the singleton object)
        /// and the host and port to monitor.
        ///</para>
        ///
        /// <para>
        /// Options that are supported :
        ///     securityType - CommDefs.SecurityTypeLocal | SecurityTypeLocal.SecurityTypeUserPw | SecurityTypeUserToken
        ///</para>
        ///</summary>
        /// <param name="hostPort">Local | &lt;host&gt;:&lt;port&gt;</param>
        /// <param name="communicationManager">the ICommunicationManager for this application</param>
        public static void Establish(string hostPort, ICommunicationManager communicationManager, ArgMap options) {
            lock (singletonLock) {
                if (singleton == null) {
                    singleton = new RemoteConnection();
                }

                if (singleton.hostport != null) {
                    return;
                }

                singleton.cm = (communicationManager == null) ? (ICommMgrInternal) CommunicationManager.Instance : (ICommMgrInternal) communicationManager;
                singleton.log = LogManager.GetLogger ("RemoteConnection");

                if (options != null) {
                    singleton.opts = new ArgMap(options);
                }

                // Look for a login token (and no specific hostport)
                // if present then use the mlink connection flow
                if (hostPort == null && singleton.opts.ContainsKey("logintoken")) {
                    hostPort = "mlink:";
                }

                if (hostPort == null) {
                    hostPort = "local://";
                }

                if ("localhost:8766".Equals(hostPort)) {
                    hostPort = "local://";
                }
 
                if (singleton.hostPortRe.IsMatch(hostPort)) {
                    hostPort = "tcp://" + hostPort;
                }

                singleton.hostport = hostPort;

                // I need to setenv true early so that the 'local://' path is correctly
                // understood by the CommunicationManager:establishConnections
                if (options != null && options.ContainsKey ("appName")) {
                    CommEnvironment.SetEnvironment ("appName", options.GetString ("appName"));
                }

                if (!"/dontlink/".Equals(hostPort)) {
                    singleton.StartConnection();
                }
            }
        }

        /// <summary>
        /// Establish with the specified timeout
        /// </summary>
        /// <param name="timeout">in millis to wait before failing</param> 
        public static void EstablishAndWait(long timeout) {
            EstablishAndWait(timeout, null, null, null);
        }

        /// <summary>
        /// Establish with the specifie timeout, and other stuff. 
        /// </summary>
        /// <param name="timeout">Millisecond wait</param>
        /// <param name="hostPort">Optional host and port</param>
        /// <param name="communicationManager">Optional CM</param>
        /// <param name="options">Optional options</param>
        public static void EstablishAndWait(long timeout, string hostPort, ICommunicationManager communicationManager, ArgMap options) {
            Establish(hostPort, communicationManager, options);
            WaitForConnected(timeout);
        }

        /// <summary>
        /// Wait for the connection to be estabilished.  No-op if already connected.
        /// </summary>
        /// <param name="timeoutMilliseconds">timeout in milliseconds.  0 or less for the default of 5 seconds.</param>
        public static void WaitForConnected(long timeoutMilliseconds) {
            RemoteConnection rc = singleton;
            if (rc == null) {
                throw new InvalidOperationException ("Establish not called before WaitForConnected called");
            }
			
            if (timeoutMilliseconds <= 0) {
                timeoutMilliseconds = 5000;
        	}

            if (!rc.initialConnectedEWH.WaitOne((int) timeoutMilliseconds)) {
                throw new TimeoutException ("Timeout waiting for connection");
            }
        }

        /// <summary>
        /// Close the connection
        /// </summary>
        public static void Close() {

            lock (singletonLock) {
                if (singleton != null) {

                    if (singleton.ccm != null) {
                        singleton.ccm.Close ();
                    }

                    if (singleton.ccm != null && singleton.ccmClosedEWH != null) {
                        singleton.ccmClosedEWH.WaitOne (2000);
                        singleton.ccmClosedEWH = null;
                    }

                    singleton.ccm = null;                    
                    singleton.hostport = null;
                    singleton = null;
                }

                lock (typeof (RemoteConnection)) {
                    OnConnect = null;
                    OnDisconnect = null;
                    OnClosed = null;
                    statusHandlers = null;
                }
            }
        }

        /// <summary>
        /// Closed Event handler
        /// </summary>
        static EventHandler<ConnectionStatusEventArgs> OnConnect;
        static EventHandler<ConnectionStatusEventArgs> OnDisconnect;
        static EventHandler<ConnectionStatusEventArgs> OnClosed;
        static EventHandler<ConnectionStatusEventArgs> statusHandlers;

        /// <summary>
        /// Start a connection to the specified host and port
        /// </summary>
        void StartConnection ()
        {
            if (opts == null) {
                opts = new ArgMap();
            }

            opts.Put("hostport", hostport);

            if (opts.GetString("securityType") == null) {
                opts.Put ("securityType", "l");
            }

            ArgMap opts2 = new ArgMap(opts);

            notifyMonitors(ConnectionStatus.Connecting, DisconnectError.None, null);
            ccm = new CommunicationClientMonitor(singleton.cm, opts2, this);
        }


        /// <summary>
        /// A factory method for creating the CommunicationIO objects for connecting back to the server.
        /// </summary>
        /// <param name="ioParameters">Parameters for the CommunicationClient instance</param>
        /// <returns>A CommunicationIO instance for the specified protocol</returns>
        /// <exception cref="CommunicationIOException"></exception>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        ICommunicationIO ICommunicationClientMonitorNotifier.GetCommunicationIO(ArgMap ioParameters) {
            return GetCommunicationIO(ioParameters);
        }

        #region callbacksFromMessageHandler
        /// <summary>
        /// A factory method for creating the CommunicationIO objects for connecting back to the server.
        /// </summary>
        /// <param name="ioParameters">Parameters for the CommunicationClient instance</param>
        /// <returns>A CommunicationIO instance for the specified protocol</returns>
        /// <exception cref="CommunicationIOException"></exception>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected ICommunicationIO GetCommunicationIO(ArgMap ioParameters) {
            ICommunicationIO comm = null;

            string hostPort = ioParameters.GetString ("hostport", "local://");
            int protEnd = hostPort.IndexOf (':');
            if (protEnd < 0) {
                throw new  CommunicationIOException (DisconnectError.InvalidConfiguration,
                                                     "Invalid host specification, missing prefix: " + hostPort);
            }
            string protocol = hostPort.Substring (0, protEnd + 1);

            do {
                switch (protocol) {
                case "local:":
                    protocol = "tcp:";
                    ioParameters ["hostport"] = "tcp://localhost:8766";
                    break;
                case "tcp:":
                    comm = new CommunicationIOTcpSocket();
                    usingPipe = false;
                    _UsingProtocol = "tcp:";
                    break;

                case "mlink:":
                    if (! UpdateKfJson (ioParameters)) {
                        return null;
                    }
                    comm = new CommunicationIOTcpSocket();
                    usingPipe = false;
                    _UsingProtocol = "mlink:";
                    break;
                default:
                    throw new CommunicationIOException (DisconnectError.InvalidConfiguration,
                                                        "Invalid connection prefix: " + hostPort);
            }

            } while (comm == null);

            string securityType = ioParameters.GetString ("securityType", "l");
            ioParameters.Put ("securityType", securityType);
            if (!"L".Equals(securityType)) {
                comm = new CommunicationIOAuthenticator(true, comm);
            }

            return comm;
        }

        internal bool UpdateKfJson(ArgMap parameters) {
            string jsonUrl = parameters.GetString ("kfJsonSvrUrl");
            string hostAndPort = null;
            bool authFailure = false;
            ArgMap map;

            if (jsonUrl == null) {
                jsonUrl = opts.GetString ("kfJsonSvrUrl");
            }
            if (jsonUrl == null) {
                jsonUrl = "https://mobile.service.example/kf.json?loginToken=" + opts.GetString ("logintoken");
            }

            while (true) {
                authFailure = false;
        
                try {
                    map = CommunicationUtilities.GetKfJsonExc (jsonUrl);
                } catch (KfJsonException ex) {
                    authFailure = ex.IsAuthenticationFailure;
                    map = null;
                }

                if (map != null) {
                    break;
                }

                if (jsonUrl.StartsWith ("https://mobile.service.example", StringComparison.Ordinal)) {
                    if (authFailure) {
                        throw new CommunicationIOException (DisconnectError.AuthenticationFailed, null);
                    }
                    return false;
                }

                // retry the same path and query on the default server
                Uri jsonUri = new Uri (jsonUrl);
                jsonUrl =  "https://mobile.service.example" + jsonUri.PathAndQuery;
            }
  
            // update ArgMap
            parameters["kfJsonSvrUrl"] = jsonUrl;
            hostAndPort = map.GetString("mLinkProtocolMap|tcp");
            if (hostAndPort == null) {
                hostAndPort = map.GetString("mLinkServer");
            }
            parameters["tcpHostPort"] = "tcp://" + hostAndPort;
            parameters["user"] = map.GetString ("logintoken");
            parameters["logintoken"] = map.GetString ("logintoken");
            parameters["saltedPw"] = map.GetString ("saltedPw");
            parameters["authType"] = "s";
            parameters["securityType"] = "s";
            return true;
        }

        /// <summary>
        /// Callback from MessageHandler to notify the caller that the connection is up.
        /// Notifies caller of up-transition.
        /// </summary>
        /// <param name="connInfo">ArgMap of connection parameters</param>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void OnConnected(ArgMap connInfo) {
            lock (statusLock) {
                if (lastStatus > MessageHandler.StatusEnum.Disconnected) {
                    // Once closed (or failed) we don't animate this class back to connected; a
                    // disconnected one is connected again when its link comes back.
                    return;
                }

                if (lastStatus == MessageHandler.StatusEnum.Connected) {
                    return;
                }

                lastStatus = MessageHandler.StatusEnum.Connected;
                initialConnectedEWH.Set();
       
                notifyMonitors(ConnectionStatus.Connected, DisconnectError.None, null);

                lastSuccessfulWasPipe = usingPipe;
            }
        }

       /// <summary>
        /// Callback from MessageHandler to notify the caller that the connection is down.
        /// Notifies caller of down-transition.
        /// </summary>
        /// <param name="errorCode">The connection is down due to this reason</param>
        /// <param name="errorMessage">An string more clearly explaining what happened</param>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public void OnDisconnected (DisconnectError errorCode, string errorMessage) {
            lock (statusLock) {

                if (lastStatus > MessageHandler.StatusEnum.Disconnected) {
                    // Once closed (or failed) we don't animate this class back to disconnected;
                    // a disconnected one can still go on to closed.
                    return;
                }

                MessageHandler.StatusEnum newStatus;
                switch (errorCode) {
                case DisconnectError.Closed:
                    newStatus = MessageHandler.StatusEnum.Closed;
                    break;
                case DisconnectError.Error:
                    newStatus = MessageHandler.StatusEnum.Error;
                    break;
                case DisconnectError.AuthenticationFailed:
                    newStatus = MessageHandler.StatusEnum.AuthError;
                    break;
                default:
                    newStatus = MessageHandler.StatusEnum.Disconnected;
                    break;
                }

                if (newStatus == lastStatus) {
                    return;
                }

                bool lastWasConnected = lastStatus == MessageHandler.StatusEnum.Connected;

                lastStatus = newStatus;

                switch (errorCode) {
                case DisconnectError.Closed:
                case DisconnectError.Error:
                case DisconnectError.AuthenticationFailed:
                    if (lastWasConnected) {
                        notifyMonitors(ConnectionStatus.Disconnected, errorCode, errorMessage);
                    }
                    notifyMonitors(ConnectionStatus.Closed, errorCode, errorMessage);
                    if (ccmClosedEWH != null) {
                        ccmClosedEWH.Set();
                    }
                    
                    break;
                default:
                    notifyMonitors(ConnectionStatus.Disconnected, errorCode, errorMessage);
                    break;
                }
            }
        }

        #endregion callbacksFromMessageHandler

        /// <summary>
        /// Notify Client Apps they have a new status
        /// </summary>
        /// <param name="newStatus">New connection state</param>
        /// <param name="errCode">error code when disconnecting</param>
        /// <param name="error">error details</param>
        void notifyMonitors(ConnectionStatus newStatus, DisconnectError errCode, string error) {  
            EventHandler<ConnectionStatusEventArgs> perStatusHandlers = null;
            EventHandler<ConnectionStatusEventArgs> allStatusHandlers;
            lock(typeof(RemoteConnection)) {
                curStatus = newStatus;
                allStatusHandlers = statusHandlers;
                switch (newStatus) {
                case ConnectionStatus.Connected:
                    perStatusHandlers = OnConnect;
                    break;
                case ConnectionStatus.Disconnected:
                    perStatusHandlers = OnDisconnect;
                    break;
                case ConnectionStatus.Closed:
                    perStatusHandlers = OnClosed;
                    break;
                }
            }

            ConnectionStatusEventArgs cs = new ConnectionStatusEventArgs(newStatus, errCode, error);
            if (perStatusHandlers != null) {
                perStatusHandlers(this, cs);
            }
            if (allStatusHandlers != null) {
                allStatusHandlers(typeof(RemoteConnection), cs);
            }
        }

        string _UsingProtocol = string.Empty;
    }
}
