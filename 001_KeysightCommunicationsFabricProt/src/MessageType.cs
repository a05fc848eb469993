/*
 * Enumerations of message failure causes and the three message kinds.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    public enum MessageErrorCode {Other,Timeout,Disconnected,NoSuchNode,NoSuchService, ServiceHandlerException};

    public enum MessageType { ClientServer, PublishSubscribe, ManagerToManager };
}
