/*
 * Extends the public manager contract with internal routing. It registers RawMessage handlers per
 * host or per topic, each tagged with a causedBy string. It also covers host-name mapping, direct
 * message delivery and starting or closing a remote list manager connection. Host and topic lists
 * come back as maps from strings to string sets.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// One delegate shape serves both the host and the topic list updates passed to
    /// StartRemoteListManagerConnection.
    /// </summary>
    internal delegate void ListManagerStartConnection(Dictionary<string, HashSet<string>> items2Add);
    internal delegate void ListManagerCloseConnection();

    internal interface ICommMgrInternal:ICommunicationManager
    {
        void AddHostHandler(string destinationHost,string causedBy,HandlerDeliveryFunc handlerDeliveryCallback);
        /// <summary>
        /// Removal takes the same destination, causedBy and callback triple as addition.
        /// </summary>
        void RemoveHostHandler(string destinationHost,string causedBy,HandlerDeliveryFunc handlerDeliveryCallback);
        Dictionary<string,HashSet<string>> GetHostList();
        void AddTopicHandler(string topic,string causedBy, HandlerDeliveryFunc handlerDeliveryCallback);
        void RemoveTopicHandler(string topic, string causedBy, HandlerDeliveryFunc handlerDeliveryCallback);
        Dictionary<string,HashSet<string>> GetTopicList();
        void AddNewTopicHandler(DestinationChangedCallback destinationChangeCallback);
        void RemoveNewTopicHandler(DestinationChangedCallback destinationChangeCallback);
        /// <summary>
        /// Remove-topic handlers are keyed by topic, while new-topic handlers take none.
        /// </summary>
        void AddRemoveTopicHandler(string topic,DestinationChangedCallback destinationChangeCallback);
        void RemoveRemoveTopicHandler(string topic, DestinationChangedCallback destinationChangeCallback);
        void DeliverMessage(RawMessage message);
        void AddHostMap(string fromHost, string toHost);
        void RemoveHostMap(string fromHost);
        void StartRemoteListManagerConnection(ListManagerStartConnection hostListUpdate,ListManagerStartConnection topicListUpdate);
        void CloseRemoteListManagerConnection(ListManagerCloseConnection hostManagerClose, ListManagerCloseConnection topicManagerClose);
        CommunicationDirectory CommDir { get; }
    }
}
