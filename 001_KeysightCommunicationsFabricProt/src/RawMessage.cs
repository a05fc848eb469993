using System;
using System.Linq;
using System.Text;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// A routed message: destination, operation id, sender, payload, error and optional timestamps.
    /// It converts to a map form for local use and to a remote form for the wire.
    /// </summary>
    internal class RawMessage
    {
        /// <summary>
        /// Timestamps are gathered only when this is true. Messages loaded from a map carry
        /// timestamps only if the map has a "timestamp" entry.
        /// </summary>
        private static bool isTimestamping = false;
        private ArgList tsList;

        #region Constructors
        public RawMessage()
        {
            if (isTimestamping)
            {
                this.tsList = new ArgList();
            }
        }

        public RawMessage(ArgMap message, string localNodeId)
        {
            loadFromAA(message, localNodeId);
        }
        #endregion

        #region Exposed API
        /// <summary>
        /// Return true if the Payload of this RawMessage has been released.
        /// </summary>
        internal bool PayloadReleased { get; set; }

        public string From { get; internal set; }

        public ArgMap Payload { get; internal set; }

        public string OperationId { get; internal set; }
        public MessageException Error { get; internal set; }

        public string MessageHandlerName { get; set; }
        #endregion

        #region Accessors for Destinations component fields
        public string FullDestination => Destination.FullDestination;

        public MessageType MessageType => Destination.MessageType;

        public string DestinationNode => Destination.DestinationNode;

        public string ServiceName => Destination.ServiceName;

        public string ServicePath => Destination.ServicePath;

        public string Topic => Destination.Topic;

        public string FullPath => Destination.FullPath;
        #endregion
        #region Core API

        #region Constructor section
        private void loadFromAA(ArgMap message, string localNodeId)
        {
            string dest = (string)message["Dest"];

            OperationId = null;
            if (message.ContainsKey("OpId"))
                OperationId = (string)message["OpId"];

            this.From = null;
            if (message.ContainsKey("From"))
                this.From = setHostIfHost((string)message["From"], localNodeId, string.Empty);

            this.Payload = null;
            if (message.ContainsKey("Value"))
                Payload = (ArgMap)message["Value"];

            this.Error = null;
            if (message.ContainsKey("error"))
                this.Error = new MessageException(message.GetString("error"), (MessageErrorCode)message.GetInt("errorCode", 0));

            this.tsList = null;
            if (message.ContainsKey("timestamp"))
                this.tsList = (ArgList)message["timestamp"];

            this.Destination = new Destination(dest, localNodeId);
        }

        #endregion

        #region Static factory methods
        public static RawMessage CreateClientMessage(string host, string servicePath, string opId, ArgMap payload, string from)
        {
            RawMessage mObj = new RawMessage();

            string destination = string.Empty;
            // With no service path, the host string alone is the destination.
            if (servicePath == null)
            {
                destination = host;
            }
            else
            {
                if (!string.IsNullOrEmpty(host))
                {
                    destination += "//" + host;
                }
                // Paths under /m/ are used as given. Any other path is placed under /i, with a
                // slash added when it lacks one. For example, host "n1" with path "svc" gives
                // "//n1/i/svc".
                if (servicePath.StartsWith("/m/", StringComparison.Ordinal))
                {
                    destination += servicePath;
                }
                else
                {
                    destination += "/i";
                    if (servicePath.Length > 0)
                    {
                        if (servicePath[0] != '/')
                            destination += '/';
                        destination += servicePath;
                    }
                }
            }

            mObj.OperationId = opId;
            mObj.Payload = payload;
            mObj.From = from;

            mObj.Destination = new Destination(destination);
            return mObj;
        }

        //
        // This static routine creates a publish message from the given arguments.  The
        // destination of the message is /p/«topic».  Because the RawMessage has members
        // that can contain a nil pointer, this is used to still allow implicit initialization.
        //
        public static RawMessage CreatePubMessage(string topic, ArgMap payload)
        {
            RawMessage mObj = new RawMessage();

            string destination = "/p";
            // Throws if topic is empty or null. For example, "a" and "/a" both give "/p/a".
            if (topic[0] != '/')
                destination += '/';
            destination += topic;

            mObj.Payload = payload;
            mObj.Destination = new Destination(destination);

            return mObj;
        }

        //
        // This static routine creates a M message from the given arguments.  The
        // destination of the message is /m/«topic».  Because the RawMessage has members
        // that can contain a nil pointer, this is used to still allow implicit initialization.
        //
        public static RawMessage CreateMMessage(string topic, ArgMap payload)
        {
            RawMessage mObj = new RawMessage();

            string destination = "/m";
            if (topic[0] != '/')
                destination += '/';
            destination += topic;

            mObj.Payload = payload;
            mObj.Destination = new Destination(destination);

            return mObj;
        }

        //
        // This static method constructs a RawMessage containing a response message.  The
        // fromDestination parameter is the destination from the message in which this
        // serves as a reponse.  That destination is used (with all slashes removed) to
        // set this response's actual destination.
        //
        // Because RawMessage parameters can be optional (allowing for default initialization),
        // a static factory method is better than a constructor.
        //
        public static RawMessage CreateResponse(string fromDestination, ArgMap payload, MessageException errorMessage = null)
        {
            RawMessage mObj = new RawMessage();

            // The sender's destination string is used unchanged as the response destination.
            string destination = fromDestination;

            mObj.Payload = payload;
            mObj.Error = errorMessage;
            mObj.Destination = new Destination(destination);

            return mObj;
        }
        #endregion

        #region Conversion to ArgMap

        public ArgMap ToArgMap()
        {
            ArgMap retMap = new ArgMap();
            retMap["Dest"] = this.FullDestination;

            if (OperationId != null)
                retMap["OpId"] = OperationId;

            if (From != null)
                retMap["From"] = From;

            if (Payload != null)
                retMap["Value"] = Payload;

            if (Error != null)
            {
                retMap["error"] = Error.Message;
                retMap["errorCode"] = (int)Error.MessageErrorCode;
            }

            if (this.tsList != null)
                retMap["timestamp"] = this.tsList;

            return retMap;
        }

        //
        // Convert message format to a subset readable by target device.
        //
        // Note all destinations are converted from local node-specific to device-independent.
        //
        // Note that the current version of the low-level TEP protocol only allows the sender to use
        // the local node-specific form of a destination.
        //
        public ArgMap ToRemoteMessage(string localNodeId, string remoteNodeId)
        {
            ArgMap retMap = new ArgMap();
            // A destination marked "<remote>" becomes host-less and is then given the remote node
            // id if that id is known. The sender is changed the other way, from host-less to the
            // local node id, so the remote side can reply.
            string dest = setHostIfHost(FullDestination, "<remote>", string.Empty);
            if (remoteNodeId != null)
                dest = setHostIfHost(dest, remoteNodeId, string.Empty);

            retMap["Dest"] = dest;

            if (OperationId != null)
                retMap["OpId"] = OperationId;

            if (From != null)
                retMap["From"] = setHostIfHost(From, string.Empty, localNodeId);

            if (Payload != null)
                retMap["Value"] = Payload;

            if (Error != null)
            {
                retMap["error"] = Error.Message;
                retMap["errorCode"] = (int)Error.MessageErrorCode;
            }

            if (this.tsList != null)
                retMap["timestamp"] = this.tsList;

            return retMap;
        }
        #endregion

        #region Destination name constructor and ServiceTerminate actions
        /// <summary>
        /// Replaces the host part when it equals host2Replace. An empty host gives "/a/b" and a
        /// named host gives "//h/a/b". This assumes the parsed result has the host at index 0.
        /// </summary>
        private static string setHostIfHost(string dest, string host2Replace, string host2Set)
        {
            string[] parsedDest = Destination.ParseDestinationString(dest);
            if (host2Replace.Equals(parsedDest[0]))
                parsedDest[0] = host2Set;

            string newDest;
            if (string.Empty.Equals(parsedDest[0]))
            {
                newDest = "/" + string.Join("/", parsedDest, 1, parsedDest.Length - 1);
            }
            else
            {
                newDest = "//" + string.Join("/", parsedDest);
            }
            return newDest;
        }
        #endregion

        #region Diagnostics

        //
        // Append a timestamp field to the RawMessage if timestamps are currently being gathered
        //
        public void addTimestamp(params object[] context)
        {
            // Timestamping must be enabled via flag
            if (this.tsList == null)
                return;

            // Building string to control amount of allocation during parallel execution of tests
            StringBuilder strBuild = new StringBuilder();

            // Milliseconds since the DateTime epoch in UTC, followed by the context values joined
            // with no separator.
            strBuild.Append(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond).Append(" ");
            foreach (object o in context)
                strBuild.Append(o.ToString());

            this.tsList.Add(strBuild.ToString());
        }

        //
        // Render message in friendly string form. This solution is a bit unfriendly
        // for JSON parsing
        //
        public override string ToString()
        {
            StringBuilder strBuild = new StringBuilder();
            // The output uses JSON-like quoting but nothing is escaped, and the Value field is
            // quoted JSON, so it is meant for reading rather than parsing.
            strBuild.Append("{\"Dest\":\"" + FullDestination + "\"");
            if (OperationId != null)
                strBuild.Append(", \"OpId\":\"" + OperationId + "\"");

            if (From != null)
                strBuild.Append(", \"From\":\"" + From + "\"");

            if (Payload != null)
                strBuild.Append(", \"Value\":\"" + Json.Encode(Payload) + "\"");

            if (Error != null)
                strBuild.Append(", \"error\":\"" + Error.ToString() + "\"");

            strBuild.Append("}");
            return strBuild.ToString();
        }
        #endregion

        public Destination Destination { get; private set; }

        #endregion
    }
}
