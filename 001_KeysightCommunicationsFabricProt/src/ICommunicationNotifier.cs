/*
 * Receives connection events: establishment with the IO and its parameters, disconnection with a
 * code and reason, and each incoming message.
 */
using System.ComponentModel;

namespace Keysight.CommunicationsFabric.Protocol
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ICommunicationNotifier
    {
        void OnConnectionEstablished(ICommunicationIO io,ArgMap connectionParameters);
        void OnConnectionDisconnect(DisconnectError errCode,string reason);
        void OnMessageReceived(ArgMap message);
    }
}
