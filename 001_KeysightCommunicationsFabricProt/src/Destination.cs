using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// A parsed message address: ["//" host] "/" type "/" path, where type is i (service),
    /// p (publish) or m (manager). For example "//n1/i/svc" has host "n1", service "svc", and
    /// a response address "/i/&lt;resp&gt;/123" has service "&lt;resp&gt;" and path "&lt;resp&gt;/123".
    /// </summary>
    public class Destination
    {
        public Destination(string destination) : this(destination, null)
        {
        }

        /// <summary>
        /// A host equal to localNodeId is taken as this node and kept as the empty host.
        /// </summary>
        public Destination(string destination, string localNodeId)
        {
            string[] parts = ParseDestinationString(destination);
            DestinationNode = parts[0] == localNodeId ? string.Empty : parts[0];
            string type = parts.Length > 1 ? parts[1] : string.Empty;
            switch (type)
            {
                case "i": MessageType = MessageType.ClientServer; break;
                case "p": MessageType = MessageType.PublishSubscribe; break;
                case "m": MessageType = MessageType.ManagerToManager; break;
                default: throw new ArgumentException("Invalid destination: " + destination);
            }
            ServiceName = parts.Length > 2 ? parts[2] : string.Empty;
            ServicePath = parts.Length > 2 ? string.Join("/", parts, 2, parts.Length - 2) : string.Empty;
            FullPath = "/" + type + "/" + ServicePath;
            FullDestination = DestinationNode.Length == 0 ? FullPath : "//" + DestinationNode + FullPath;
        }

        public string FullDestination { get; private set; }
        public MessageType MessageType { get; private set; }
        public string DestinationNode { get; private set; }
        public string ServiceName { get; private set; }
        public string ServicePath { get; private set; }
        public string Topic => ServicePath;
        public string FullPath { get; private set; }

        /// <summary>
        /// Splits a destination into [host, type, segments...], with "" as the host when there is
        /// none: "//h/i/a/b" gives ["h", "i", "a", "b"] and "/p/foo" gives ["", "p", "foo"].
        /// </summary>
        public static string[] ParseDestinationString(string dest)
        {
            if (dest == null)
                throw new ArgumentNullException(nameof(dest));
            if (dest.StartsWith("//", StringComparison.Ordinal))
                return dest.Substring(2).Split('/');
            return dest.Split('/');
        }

        /// <summary>
        /// The address of a service of this node as other nodes reach it: "//nodeId/i/service".
        /// </summary>
        internal static string GetFullServicePath(ICommMgrInternal cm, string serviceName)
        {
            return "//" + cm.LocalNodeId + "/i/" + serviceName;
        }
    }
}
