/*
 * Client monitor hooks that supply an ICommunicationIO built from parameters and hear about
 * connects and disconnects with errors.
 */
using System.ComponentModel;

namespace Keysight.CommunicationsFabric.Protocol
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ICommunicationClientMonitorNotifier
    {
        ICommunicationIO GetCommunicationIO(ArgMap ioParameters);
        void OnConnected(ArgMap connInfo);
        void OnDisconnected(DisconnectError errorCode,string errorMessage);
    }
}
