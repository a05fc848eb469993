/*
 * Carries a node connection event: a connect-or-disconnect flag, the node and its cause, which the
 * constructor stores into private fields through private set-only properties.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    public class NodeConnectionEventArgs : EventArgs
    {
        private bool isConnect;
        private string node;
        private string causedBy;
                
        public NodeConnectionEventArgs(bool isConnect, string node, string causedBy)
        {
            this.IsConnect = isConnect;
            this.Node = node;
            this.CausedBy = causedBy;
        }

        private bool IsConnect { set => isConnect = value; }
        private string Node { set => node = value; }
        private string CausedBy { set => causedBy = value; }
    }
}
