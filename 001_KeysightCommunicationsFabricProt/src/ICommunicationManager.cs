/*
 * Public, disposable contract for a node's messaging. It covers registering services and topic
 * subscribers, publishing, watching nodes connect and disconnect, and calling services on other
 * nodes. Local variants of subscribing and publishing sit beside the plain ones.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    public delegate void ServiceNoWaitCallback(ServiceParameters parameters);

    public delegate void NoWaitResultCallback(ArgMap result,string errorMessage);
    /// <summary>
    /// A service handler maps a path, an operation id and a payload to a result ArgMap.
    /// </summary>
    public delegate ArgMap ServiceCalledCallback(string servicePath, string opId, ArgMap payload);
    public delegate void SubscriberCallback(string topic, ArgMap payload);

    public interface ICommunicationManager:IDisposable
    {
        string RemoteNode { get; }
        string LocalNodeId { get; }
        void AddService(string serviceName, ServiceNoWaitCallback serviceCallback,ArgMap serviceRegistrationInfo);
        void RemoveService(string serviceName, ServiceNoWaitCallback serviceCallback);
        void AddSubscriber(string topic, SubscriberCallback subscriberCallback);
        void RemoveSubscriber(string topic, SubscriberCallback subscriberCallback);
        void AddLocalSubscriber(string topic, SubscriberCallback subscriberCallback);
        void RemoveLocalSubscriber(string topic, SubscriberCallback subscriberCallback);
        void AddNodeConnectHandler(DestinationChangedCallback destinationChangeCallback);
        void RemoveNodeConnectHandler(DestinationChangedCallback destinationChangeCallback);
        /// <summary>
        /// Disconnect handlers are registered per node id, unlike connect handlers.
        /// </summary>
        void RemoveNodeDisconnectHandler(string nodeId, DestinationChangedCallback destinationChangeCallback);
        void AddNodeDisconnectHandler(string nodeId, DestinationChangedCallback destinationChangeCallback);
        void Publish(string topic, ArgMap payload);
        void PublishLocal(string topic, ArgMap payload);
        /// <summary>
        /// Calls come as fire-and-forget, with an error callback only, or with success and error
        /// callbacks plus a timeout given as a TimeSpan or as milliseconds.
        /// </summary>
        void Call(string node, string servicePath, string opId, ArgMap payload);
        void Call(string node, string servicePath, string opId, ArgMap payload,CallErrorCallback errorCallback);
        void Call(string node, string servicePath, string opId, ArgMap payload, CallSuccessCallback callCallback,CallErrorCallback errorCallback,TimeSpan timeout);
        void Call(string node, string servicePath, string opId, ArgMap payload, CallSuccessCallback callCallback, CallErrorCallback errorCallback, long timeoutMilliseconds);
        /// <summary>
        /// The blocking form returns the result ArgMap directly instead of going through callbacks.
        /// </summary>
        ArgMap CallWait(string node, string servicePath, string opId, ArgMap payload, long timeoutMilliseconds);
    }
}
