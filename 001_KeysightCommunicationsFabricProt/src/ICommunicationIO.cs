/*
 * Transport contract that is given parameters and a notifier for its callbacks, then sends ArgMap
 * messages until it is closed.
 */
using System.ComponentModel;

namespace Keysight.CommunicationsFabric.Protocol
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ICommunicationIO
    {
        void Init(ArgMap ioParameters,ICommunicationNotifier notifier);
        void SendMessage(ArgMap message);
        void Close();
    }
}
