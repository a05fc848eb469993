/*
 * Callback type taking a RawMessage; host and topic handlers are registered with it.
 */
using System.Xml.Serialization;

namespace Keysight.CommunicationsFabric.Protocol
{
    internal delegate void HandlerDeliveryFunc(RawMessage message);

}
