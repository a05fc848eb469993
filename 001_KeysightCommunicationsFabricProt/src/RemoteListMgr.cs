using System;
using System.Collections.Generic;

using Keysight.CommunicationsFabric.Protocol;
#if LIBLOG
using Log = Keysight.CommunicationsFabric.Utilities.Logger;
#endif

namespace Keysight.CommunicationsFabric.Protocol {

    /// <summary>
    /// Manages a list of items (either//hosts or /m/ topics) in sync with a remote CommunicationManager
    /// </summary>
    /// 
    internal class RemoteListMgr {
        internal delegate void RlmAction();
        private delegate void AddRmItemHandler (string name, string causedBy, HandlerDeliveryFunc cb);
        private delegate void RemoveItemHandler (string name, DestinationChangedCallback cb);

        private string name;
        private bool doHosts;
        private string typeName;   // used to generate log messages without a ternary exp.
        private bool isConnected;
        private Dictionary<string, HashSet<string>> localItems = new Dictionary<string, HashSet<string>>();
        private ArgMap remoteItems = new ArgMap();

        private List<string> localItemsToAdd = new List<string>();
        private List<string> localItemsToRm = new List<string>();

        internal RlmAction OnLocalChange { get; set; }

        private HandlerDeliveryFunc remoteSend;
        private ICommMgrInternal cm;

        private AddRmItemHandler addItemHandler;
        private AddRmItemHandler rmItemHandler;
        private RemoveItemHandler addRemoveItemHandler;
        private RemoveItemHandler rmRemoveItemHandler;

        private string connectAddKey;      
        private string connectRmKey;    
        private Logger log;
        private ArgList itemIgnoreList;  // a list of any items to ignore as new, or to suppress pub for.  Only supports trailing wildchar via "*"

        internal RemoteListMgr(string name, bool doHosts, HandlerDeliveryFunc remoteHandler, ICommMgrInternal cm) {
            this.name = name;
            this.doHosts = doHosts;
            this.remoteSend = remoteHandler;
            this.cm = cm;

            log = LogManager.GetLogger ("RemoteListMgr-" + name);
            if (doHosts) {
                typeName = "hosts";
                this.addItemHandler = cm.AddHostHandler;
                this.rmItemHandler = cm.RemoveHostHandler;
                this.addRemoveItemHandler = cm.AddNodeDisconnectHandler;
                this.rmRemoveItemHandler = cm.RemoveNodeDisconnectHandler;
                this.connectAddKey = "addHosts";
                this.connectRmKey = "rmHosts";
                this.itemIgnoreList = new ArgList { string.Empty, cm.RemoteNode };   // avoid self-pubs during connect
            }
            else {
                // For Topics
                typeName = "topics";
                this.addItemHandler = cm.AddTopicHandler;
                this.rmItemHandler = cm.RemoveTopicHandler;
                this.addRemoveItemHandler = cm.AddRemoveTopicHandler;
                this.rmRemoveItemHandler = cm.RemoveRemoveTopicHandler;
                this.connectAddKey = "addTopics";
                this.connectRmKey = "rmTopics";
                this.itemIgnoreList = new ArgList { "/m/*" };
            }
        }

        /// <summary>
        /// Start subscription to remote
        /// </summary>
        /// <param name="items2Add">list of items to add</param>
        internal void Start(Dictionary<string, HashSet<string>> items2Add) {
            lock (this) {
                localItems.Clear();
                 
                if (doHosts) {
                    cm.AddNodeConnectHandler (addLocalItem);
                    updateLocalItems(items2Add, null); // subscribe locally to all items
                }
                else {
                    cm.AddNewTopicHandler (addLocalItem);
                    updateLocalItems (items2Add, null); // subscribe locally to all items
                }
            }
        }

        /// <summary>
        /// Close.
        /// </summary>
        internal void Close() {
            lock (this) {
                isConnected = false;

                if (doHosts) {
                    cm.RemoveNodeConnectHandler (addLocalItem);
                }
                else {
                    cm.RemoveNewTopicHandler (addLocalItem);
                }
                updateLocalItems (null, new Dictionary<string, HashSet<string>>(localItems));
                updateRemoteItems(null, new ArgList(remoteItems.Keys));
            }
        }

        internal void Connect() {
            // Populate lists so the parent AddOnConnect can add them
            lock (this) {
                localItemsToAdd.Clear ();
                localItemsToAdd.AddRange (localItems.Keys);
                localItemsToRm.Clear ();
                isConnected = true;
            }
        }

        internal void Disconnect() {
            isConnected = false;
            ArgList tmpRemote;
            lock (this) {
                // We have a connection but lost it.  There aren't supposed to
                // be any remote items (hosts, topics) registered now, so:
                tmpRemote = new ArgList(remoteItems.Keys);
            }
            updateRemoteItems(null, tmpRemote);
        }



        /// <summary>
        /// Update items into remoteItems and call add-item-handler from items[] list.
        /// </summary>
        /// <param name="addItems">List of items to add</param>
        /// <param name="rmItems">List of items to remove</param>
        internal void updateRemoteItems(ArgList addItems, ArgList rmItems) {
            ArgList actualAdds = new ArgList();
            ArgList actualRms = new ArgList();
            lock (this) {
                if (addItems != null) {
                    foreach (string nt in addItems) {
                        if (isIgnored(nt)) {
                            continue;
                        }
                        // remote adding a remote node is pretty silly but we need
                        // to check if this item already has a handler
                        if (doHosts) {
                            if (localItems.ContainsKey(nt) || nt == cm.LocalNodeId) {
                                // the original node alredy adds the direct connection, so
                                // don't add these guys - they'd be duplicative work on each send
                                continue;
                            }
                        }
                        if (!remoteItems.ContainsKey(nt)) {
                            log.Trace("@@@ Adding remote " + typeName + " - " + nt);
                            remoteItems[nt] = true;
                            actualAdds.Add(nt);
                        }
                    }
                }
                if (rmItems != null) {
                    foreach (string nt in rmItems) {
                        if (remoteItems.ContainsKey(nt)) {
                            log.Trace("@@@ Removing remote " + typeName + " - " + nt);
                            remoteItems.Remove(nt);
                            actualRms.Add(nt);
                        }
                    }
                }
            }
            
            foreach (string nt in actualAdds) {
                addItemHandler(nt, name, remoteSend);
            }
            foreach (string nt in actualRms) {
                rmItemHandler(nt, name, remoteSend);
            }
        }

        /// <summary>
        ///  Trigger subscription to local topic.
        ///  
        ///  <para>
        ///  NOTE : assumption that it is safe to call addTopicHandler with a cb that is already in the set
        ///  addTopicHandler checks for "cb already in set"
        ///</para>
        /// </summary>
        /// <param name="addItems">List of topics to add</param>
        /// <param name="rmItems">List of topics to remove</param>
        internal void updateLocalItems(Dictionary<string, HashSet<string>> addItems, Dictionary<string, HashSet<string>> rmItems) {
            bool hadAChange = false;
            lock (this) {
                // add new items
                if (addItems != null) {
                    foreach (string item in addItems.Keys) {
                        foreach (string cb in addItems[item]) {
                            
                            if (doAddLocalItem(item, cb)) {
                                hadAChange = true;
                            }
                        }
                    }
                }
                // rm old items
                if (rmItems != null) {
                    foreach (string item in rmItems.Keys) {
                        foreach (string cb in new HashSet<string>(rmItems[item])) {
                            if (doRmLocalItem(item, cb)) {
                                hadAChange = true;
                            }
                        }
                    }
                }
            }
            if (isConnected && hadAChange) {
                pubLocalChanges2Remote();
            }
        }

        private void addLocalItem(string item, string causedBy) {
            if (doAddLocalItem(item, causedBy)) {
                pubLocalChanges2Remote();
            }
        }

        /// <summary>
        /// Add a new local item.  If it is new to this node, it is added locally.
        /// The nodeId is added in causedBy list to make sure the item does not
        /// generate a new-item event.
        /// 
        /// <para>
        /// Does not publis change to remote - caller does this
        /// </para>
        /// </summary>
        /// <param name="item">item to add (host or topic)</param>
        /// <param name="causedBy">set of events has already subscribes to this</param>
        private bool doAddLocalItem(string item, string causedBy) {
            bool isNew = false;
            if (name.Equals (causedBy)) {
                return false;
            }

            if (isIgnored(item)) {
                return false;
            }

            lock (this) {
                HashSet<string> items = null;
                if (localItems.ContainsKey(item)) {
                    items = localItems[item];
                }
                if (items == null) {
                    items = new HashSet<string>();
                }
            
                if (items.Contains(causedBy)) {
                    // Already subscribed by this caller
                    return false;
                }

                if (doHosts && items.Count > 0) {
                    // There should never be more than one case...
                    return false; 
                }
                items.Add(causedBy);
                localItems[item] = items;

                // Check if it is new on this node
                if (items.Count == 1) {
                    // New item
                    addRemoveItemHandler(item, removeLocalItem);
                    isNew = true;
                    localItemsToRm.Remove(item);  // In case it was added then removed.
                    localItemsToAdd.Add (item);   
                }
            }
            if (isNew && log.IsDebugEnabled) {
                log.Trace("@@@ Pubing change to remote " + cm.LocalNodeId + " adding " + typeName + ":" + item);
            }

            return isNew;
        }

        private void removeLocalItem(string item, string causedBy) {
            if (doRmLocalItem(item, causedBy)) {
                pubLocalChanges2Remote();
            }
        }

        /// <summary>
        /// A wrapper around removing locally topics for local clients.
        /// If the causedBy was the last client, remove the topic from this processes'
        /// notifications - and mark to publish to remote nodes that the topic should be removed.
        /// </summary>
        /// <param name="item">Local topic to remove</param>
        /// <param name="causedBy">Believe it or not, the name of the object who requested this particular shenanigan</param>
        private bool doRmLocalItem(string item, string causedBy) {
            bool isRemoved = false;
            if (name.Equals (causedBy)) {
                return false;
            }

            lock (this) {
                HashSet<string> items = null;
                if (localItems.ContainsKey(item)) {
                    items = localItems[item];
                }
                if (items == null) {
                    // Bad - maybe better to shutdown here?
                    return false; 
                }

                bool wasInList = items.Contains(causedBy);
                if (!wasInList) {
                    // Also can mean the node is disconnecting
                    return false;
                }
                
                items.Remove(causedBy);

                // Check if it is last local entry in local topics - if so, remove from all
                if (items.Count == 0) {
                    localItems.Remove(item);
                    rmRemoveItemHandler(item, removeLocalItem);
                    isRemoved = true;
                    localItemsToAdd.Remove(item);  // In case it was added then removed.
                    localItemsToRm.Add (item);
                }
            }

            if (isRemoved && log.IsDebugEnabled) {
                log.Trace("@@@ Pubing change to remote " + cm.LocalNodeId + " removing " + typeName + ":" + item);
            }

            return isRemoved;
        }

        /// <summary>
        /// Wrap the services heartbeat, which is
        /// effectively a change in topic subscriptions
        /// </summary>
        void pubLocalChanges2Remote() {
            if (OnLocalChange != null) {
                OnLocalChange();
            }
        }

        internal bool GetLocalChangesPayload(ArgMap payload) {
            bool hasChanges = false;
            lock (this) {
                if (localItemsToAdd.Count > 0) {
                    payload [connectAddKey] = localItemsToAdd;
                    hasChanges = true;
                    localItemsToAdd = new List<string> ();
                }
                if (localItemsToRm.Count > 0) {
                    payload [connectRmKey] = localItemsToRm;
                    hasChanges = true;
                    localItemsToRm = new List<string> ();
                }
            }

            return hasChanges;
        }
        /// <summary>
        /// For an item, check against ignore list.
        /// The ignored list supports trailing "*" glob.
        /// </summary>
        /// <param name="item">item to check against ignore list</param>
        /// <returns>true if item should be ignored</returns>
        private bool isIgnored(string item) {
            foreach (string ign in itemIgnoreList) {
                if (ign.EndsWith("*", StringComparison.Ordinal)) {
                    if (item.StartsWith(ign.Substring(0, ign.Length - 1), StringComparison.Ordinal)) {
                        return true;
                    }
                }
                else {
                    if (ign.Equals(item)) {
                        return true;
                    }
                }                
            }
            return false;
        }

    }
}
