/*
 * Internal remote link that forwards ArgMap messages, takes status updates with connection info,
 * and closes.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    internal interface IRemoteDeliveryHandler
    {
        void DeliverMessageToRemote(ArgMap  message);
        void SetStatus(MessageHandler.StatusEnum status,ArgMap connInfo);
        void CloseLink();
    }
}
