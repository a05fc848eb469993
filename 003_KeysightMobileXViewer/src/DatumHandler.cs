using System;
using System.Collections.Generic;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The last value published locally on a topic, for data that start after the publish. A
    /// topic is cached once a value is added for it; from then on each local publish of
    /// {"value": map} on the topic replaces the cached map.
    /// </summary>
    internal static class DatumHandler
    {
        private static readonly Dictionary<string, ArgMap> localPubCache = new Dictionary<string, ArgMap>();

        public static void AddLocalPubToCache(string topic, ArgMap value)
        {
            string key = CommunicationUtilities.FixTopic(topic);
            lock (localPubCache)
            {
                bool followed = localPubCache.ContainsKey(key);
                localPubCache[key] = value;
                if (followed)
                    return;
            }
            CommunicationManager.Instance.AddLocalSubscriber(key, (t, payload) =>
            {
                ArgMap published = payload == null ? null : payload.GetArgMap("value");
                if (published != null)
                    lock (localPubCache)
                        localPubCache[key] = published;
            });
        }

        /// <summary>
        /// Null for a topic never cached.
        /// </summary>
        public static ArgMap GetLocalPub(string topic)
        {
            ArgMap value;
            lock (localPubCache)
                localPubCache.TryGetValue(CommunicationUtilities.FixTopic(topic), out value);
            return value;
        }
    }
}
