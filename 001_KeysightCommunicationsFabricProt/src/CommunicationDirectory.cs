using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// The CommunicationDirectory is the processes communication services directory.
    /// THere is a singleton per process.  Use CommunicationDirectory.GetInstance(CommunicationManager)
    /// to get an instance
    /// </summary>
    public class CommunicationDirectory
    {
        private object onChangeLock = new object();

        private TaskWorker fireWorker = new TaskWorker("CommDir");
        private EventHandler<CommunicationDirectoryEventArgs> onDir;

        // used to signal fist time when a class wants to publish current before installing a dir change handler
        private EventWaitHandle dirUpdatedEWH = new EventWaitHandle(false, EventResetMode.ManualReset);

        // dirLock protects curAllServiceMap and curMgrList
        private object dirLock = new object();
        private ICommMgrInternal cm;
        private Logger log;
        private ArgMap curAllServiceMap;

        // cached to prevent creation each time OnDirectoryChanged.Get is accessed
        private ManagerList curMgrList = new ManagerList();

        // object for coordinating firing tasks
        private object fireTaskLock = new object();
        /// <summary>
        /// Subscription to communication directory changes
        /// </summary>
        public event EventHandler<CommunicationDirectoryEventArgs> OnDirectoryChanged {
            // Before the first directory update the map is null, and that first DirChanged fires
            // for everyone. After it, a new subscriber gets FireOnChange queued so it sees the
            // current list.
            add {
                lock (onChangeLock)
                {
                    onDir += value;
                }
                if (curAllServiceMap != null) {        // if null, the first update has not happened yet
                    fireWorker.AddUniqueWork(FireOnChange);
                }
            }
            remove
            {
                lock (onChangeLock)
                {
                    onDir -= value;
                }
            }
        }

        internal CommunicationDirectory(ICommunicationManager cm, DirectoryAgent da)
        {
            // The cast needs the concrete CommunicationManager, so any other ICommunicationManager
            // implementation throws InvalidCastException here.
            this.cm = (CommunicationManager)cm;
            log = LogManager.GetLogger();
            da.OnChange += DirChanged;
        }

        private void DirChanged(object sender, DirectoryAgent.DirectoryChangeArgs e)
        {
            // Destroy clears cm, and from then on directory changes are ignored.
            if (cm == null)
            {
                return;
            }

            log.Debug("Directory Changed, cm=" + cm.LocalNodeId);
            // The map and the cached manager list change together under dirLock, so FireOnChange
            // never pairs a new map with an old list.
            lock (dirLock)
            {
                curAllServiceMap = e.DirectoryMap;
                curMgrList.UpdateList(curAllServiceMap);
                // Manual-reset handle: after the first update it stays signalled.
                dirUpdatedEWH.Set();
            }
            // Handlers run on fireWorker's thread, not the directory agent's. The work is queued
            // after dirLock is released.
            lock (fireTaskLock)
            {
                fireWorker.AddUniqueWork(FireOnChange);
            }
        }

        /// <summary>
        /// Use to get the CommunicationDirectory instance
        /// </summary>
        /// <param name="cm">Communication manger to get directory for</param>
        /// <returns>CommunicationDirectory instance</returns>
        public static CommunicationDirectory GetInstance(ICommunicationManager cm)
        {
            // Null selects the process-wide CommunicationManager.Instance. The manager must also
            // implement ICommMgrInternal.
            if (cm == null)
            {
                cm = CommunicationManager.Instance;
            }
            return ((ICommMgrInternal)cm).CommDir;
        }

        private void FireOnChange()
        {
            EventHandler<CommunicationDirectoryEventArgs> copy;
            // The delegate is copied under the lock so that handlers added or removed during the
            // call don't affect this invocation.
            lock (onChangeLock)
            {
                copy = onDir;
            }
            if (copy != null)
            {
                CommunicationDirectoryEventArgs evArgs;
                lock (dirLock)
                {
                    // Handlers get a clone taken under dirLock, so a later DirChanged that clears
                    // curMgrList's cache doesn't change what they iterate.
                    evArgs = new CommunicationDirectoryEventArgs(new ManagerList(curMgrList));
                }
                copy(this, evArgs);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void Refresh()
        {

        }

        internal void Destroy()
        {
            // A second call returns early. After it, subscribers are dropped and DirChanged does
            // nothing.
            lock (this)
            {
                if (cm == null)
                {
                    return;
                }
                onDir = null;
                cm = null;
            }
        }

        /// <summary>
        /// Returns a list of Communication services based on the given regular expression name pattern and hostId
        /// </summary>
        /// <param name="hostId">the host base host id.  If only serviced services are to be included, then
        /// hostId= may be left off namePattern.  Use CIOTCP:hostId= to include only on host<BR/>
        /// "" or null means any host</param>
        /// <param name="namePattern">regular expression like CIOTCP-1.*.  Use Regex at http://msdn.microsoft.com/en-us/library/hs600312.aspx</param>
        /// <param name="serviceType">"service or "client"</param>
        /// <returns>List if service maps (</returns>
        public ArgList FindByRegex(string hostId, string namePattern, string serviceType)
        {
            // Before the first update this searches an empty map and returns an empty list. The
            // pattern is matched against top-level keys, and each value is a map keyed by host id.
            ArgMap map = curAllServiceMap ?? new ArgMap();

            ArgList mapList = new ArgList();

            // A null namePattern makes the Regex constructor throw ArgumentNullException.
            Regex pat = new Regex(namePattern);
            foreach (string fullHostId in map.Keys)
            {
                if (pat.IsMatch(fullHostId))
                {
                    ArgMap hostMap = map.GetArgMap(fullHostId);
                    ArgMap svc = hostMap.GetArgMap(cm.LocalNodeId);
                    // Null or empty hostId means any host. A hostId other than the local node
                    // skips the local entry.
                    if (svc != null && (string.IsNullOrEmpty(hostId) || hostId == cm.LocalNodeId))
                    {
                        // An entry without "svcType" counts as "service". A null serviceType
                        // throws NullReferenceException here.
                        if (serviceType.Equals(svc.GetString("svcType", "service")))
                        {
                            // The local node's service always goes to the front. Other hosts are
                            // appended in key order.
                            mapList.Insert(0, svc);
                        }
                    }
                    foreach (string hid in hostMap.Keys)
                    {
                        if (cm.LocalNodeId != hid && (string.IsNullOrEmpty(hostId) || hostId == hid))
                        {
                            svc = hostMap.GetArgMap(hid);
                            if (serviceType.Equals(svc.GetString("svcType", "service")))
                                mapList.Add(hostMap.GetArgMap(hid));
                        }
                    }
                }
            }
            return mapList;
        }

        /// <summary>
        /// Override for informational purposes
        /// </summary>
        public override string ToString()
        {
            return Json.Encode(curAllServiceMap, 2);
        }

        // An implementation of {@link List} of {@link ManagerDescription} that only performs
        // the conversion of agent information to an ArdMap when the list is actually iterated over

        private class ManagerList : ICollection<IMManagerDescription>
        {
            /// <summary>
            /// Read-only: every mutator throws NotSupportedException. Descriptions are built from
            /// the "mManager" sub-map on the first enumeration or Count, then cached until
            /// UpdateList.
            /// </summary>
            private Dictionary<string, IMManagerDescription> cachedMgrMap;
            internal ArgMap AllSvcMap { get; set; }

            private object mapLock = new object();

            internal ManagerList()
            {
                AllSvcMap = null;
                cachedMgrMap = new Dictionary<string, IMManagerDescription>();
            }

            internal ManagerList(ManagerList toClone)
            {
                // The clone shares the same AllSvcMap and copies the cache dictionary, so
                // rebuilding one cache never touches the other.
                AllSvcMap = toClone.AllSvcMap;
                lock (toClone.mapLock)
                {
                    cachedMgrMap = new Dictionary<string, IMManagerDescription>(toClone.cachedMgrMap);
                }
            }

            internal void UpdateList(ArgMap allSvcMap)
            {
                lock (mapLock)
                {
                    AllSvcMap = allSvcMap;
                    // An empty cache is the "stale" marker that UpdateCache checks.
                    cachedMgrMap.Clear();
                }
            }

            private List<IMManagerDescription> getMgrList()
            {
                List<IMManagerDescription> mgrList = null;
                lock (mapLock)
                {
                    UpdateCache();
                    // A copy is returned so that callers enumerate outside mapLock.
                    mgrList = new List<IMManagerDescription>(cachedMgrMap.Values.AsEnumerable());
                }
                return mgrList;
            }

            private void UpdateCache()
            {
                // Precondition: AllSvcMap was set by UpdateList. When "mManager" is absent or has
                // no keys, the cache stays empty and is rebuilt on every call.
                if (cachedMgrMap.Count == 0)
                {
                    Dictionary<string, IMManagerDescription> cachedManagerMap = new Dictionary<string, IMManagerDescription>();
                    ArgMap macMap = AllSvcMap.GetArgMap("mManager");
                    if (macMap == null)
                    {
                        cachedMgrMap = cachedManagerMap;
                        return;
                    }
                    foreach (string key in macMap.Keys)
                    {
                        cachedManagerMap[key] = new ManagerDescription(key, AllSvcMap);
                    }
                    cachedMgrMap = cachedManagerMap;
                }
            }

            public IEnumerator<IMManagerDescription> GetEnumerator()
            {
                return getMgrList().GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            public void Add(IMManagerDescription item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(IMManagerDescription item)
            {
                throw new NotSupportedException();
            }

            public void CopyTo(IMManagerDescription[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            public bool Remove(IMManagerDescription item)
            {
                throw new NotSupportedException();
            }

            public int Count
            {
                // Each Count builds a full list copy.
                get { return getMgrList().Count; }
            }

            public bool IsReadOnly
            {
                get { return true; }
            }
        }

        private class ManagerDescription : IMManagerDescription
        {
            private string hostId;
            private ArgMap allSvcMap;

            public ArgMap ManagerMap { set { managerMap = value; } }
            private ArgMap managerMap;

            internal ManagerDescription(string hostId, ArgMap allSvcMap)
            {
                this.hostId = hostId;
                this.allSvcMap = allSvcMap;

                // Keys come only from the "mManager" map, so that lookup is non-null for callers
                // in this file.
                ManagerMap = this.allSvcMap.GetArgMap("mManager").GetArgMap(hostId);
            }
        }
    }
}
