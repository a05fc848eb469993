/*
 * Keeps a directory of services held on this node and on one remote parent node, and keeps the two
 * in step. Local registrations go into localServicesMap, are published on this agent's topic and
 * passed to OnChange handlers. Unless flagged dontRegister, they are also queued in hosts2Update
 * for a single pool worker that sends them to the remote. When the remote connects, a query worker
 * asks its "<agent>" service for a publish topic, falling back to an "mManager" GetProperties
 * call, then subscribes and schedules a full registration. Updates from the remote's publications
 * and from child nodes calling this node's Register operation are merged by RegisterHostMap, whose
 * per-host maps carry "add", "remove" and "replaceAll" entries.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Keysight.CommunicationsFabric.Protocol {
	internal class DirectoryAgent {
		/// <summary>
		/// Pairs a registration map with the handler that serves it. Entries built by AddRemotes
		/// carry a null handler. The constructor calls AddReference and IncrementReadOnly on the
		/// map it is given.
		/// </summary>
		internal class ServiceEntry {
			public readonly ArgMap RegInfo;
			public readonly Delegate ServiceHandler;
			public ServiceEntry( ArgMap regInfo, Delegate handler ) {
				RegInfo = regInfo;
				ServiceHandler = handler;
				RegInfo.AddReference();
				RegInfo.IncrementReadOnly();
			}
		}

		/// <summary>
		/// Two-level index from service name to host id to entry. Each public member except
		/// SetParentId does its work under rwLock, so readers may run together while writers are
		/// exclusive.
		/// </summary>
		internal class ServicesMap {
			private string localNodeId;
			private string curParentId;
			private System.Threading.ReaderWriterLockSlim rwLock = new System.Threading.ReaderWriterLockSlim();
			private class ServicesByName : Dictionary<string, EntriesByHost> { }
			private class EntriesByHost : Dictionary<string, ServiceEntry> { }
			private ServicesByName allServices = new ServicesByName();

			public ServicesMap( string localNodeId ) {
				this.localNodeId = localNodeId;
			}

			/// <summary>
			/// An existing entry for the same host and service is replaced, not duplicated.
			/// </summary>
			public void Add( string hostId, string svcName, ServiceEntry se ) {
				rwLock.EnterWriteLock();
				try {
					EntriesByHost hostMap;
					if( !allServices.TryGetValue( svcName, out hostMap ) ) {
						hostMap = new EntriesByHost();
						allServices[svcName] = hostMap;
					}
					hostMap[hostId] = se;
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}

			public void Remove( string hostId, string svcName ) {
				rwLock.EnterWriteLock();
				try {
					DoRemove( hostId, svcName );
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}

			/// <summary>
			/// The caller must already hold the write lock. A service name is dropped once its last
			/// host goes, so Get and GetAllBySvc return null rather than an empty map.
			/// </summary>
			private void DoRemove( string hostId, string svcName ) {
				EntriesByHost hostMap;
				if( allServices.TryGetValue( svcName, out hostMap ) ) {
					hostMap.Remove( hostId );
					if( hostMap.Count == 0 ) {
						allServices.Remove( svcName );
					}
				}
			}

			/// <summary>
			/// Each value in toAdd must be an ArgMap, or the cast throws. RemotePubHandler passes
			/// this node's id as ignoreAddHost, so registrations this node sent to the parent
			/// (PrepareForRegister stamps them with addingHost) are not stored again as remote
			/// copies when the parent publishes them back.
			/// </summary>
			public void AddRemotes( string hostId, ArgMap toAdd, string ignoreAddHost ) {
				rwLock.EnterWriteLock();
				try {
					foreach( var kv in toAdd ) {
						string svcName = kv.Key;
						ArgMap regInfo = ( ArgMap ) kv.Value;
						if( ignoreAddHost != null && ignoreAddHost.Equals( regInfo.GetString( "addingHost" ) ) )
						// Don't add one that I'm responsible for adding to.
						{
							continue;
						}
						EntriesByHost hostMap;
						if( !allServices.TryGetValue( svcName, out hostMap ) ) {
							hostMap = new EntriesByHost();
							allServices[svcName] = hostMap;
						}
						hostMap[hostId] = new ServiceEntry( regInfo, null );
					}
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}

			public void RmRemotes( ArgMap toRm ) {
				rwLock.EnterWriteLock();
				try {
					DoRmRemotes( toRm );
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}

			/// <summary>
			/// The host to remove is read from each registration's "hostId" field, not from any
			/// outer key. The caller must hold the write lock.
			/// </summary>
			private void DoRmRemotes( ArgMap toRm ) {
				foreach( var kv in toRm ) {
					string svcName = kv.Key;
					string hostId = ( ( ArgMap ) kv.Value ).GetString( "hostId" );
					DoRemove( hostId, svcName );
				}
			}

			public ServiceEntry Get( string hostId, string svcName ) {
				rwLock.EnterReadLock();
				try {
					EntriesByHost hostMap;
					if( !allServices.TryGetValue( svcName, out hostMap ) ) {
						return null;
					}
					ServiceEntry rtn;
					return hostMap.TryGetValue( hostId, out rtn ) ? rtn : null;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}

			/// <summary>
			/// If the preferred node has no entry, the first host in dictionary enumeration order
			/// is returned, and Dictionary defines no particular order.
			/// </summary>
			public ServiceEntry GetWithPriority( string svcName, string preferredNodeId ) {
				rwLock.EnterReadLock();
				try {
					EntriesByHost hostMap;
					if( !allServices.TryGetValue( svcName, out hostMap ) ) {
						return null;
					}
					ServiceEntry rtn;
					if( !hostMap.TryGetValue( preferredNodeId, out rtn ) ) {
						rtn = hostMap.First().Value;
					}
					return rtn;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}

			/// <summary>
			/// Returns service name -&gt; host id -&gt; a new ArgMap built from each entry's
			/// RegInfo. The outer structure is built under the read lock, so later changes to
			/// allServices do not alter it.
			/// </summary>
			public ArgMap GetAll() {
				rwLock.EnterReadLock();
				try {
					var rtn = new ArgMap();
					foreach( var kvSvcEntry in allServices ) {
						var hostsRA = new ArgMap();
						rtn[kvSvcEntry.Key] = hostsRA;
						foreach( var kvHostEntry in kvSvcEntry.Value ) {
							hostsRA[kvHostEntry.Key] = new ArgMap( kvHostEntry.Value.RegInfo );
						}
					}
					return rtn;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}

			/// <summary>
			/// Returns null, not an empty map, for an unknown service. FindService relies on this
			/// for its ?? fallback to the remote map. The values are the stored RegInfo objects
			/// themselves.
			/// </summary>
			public ArgMap GetAllBySvc( string svcName ) {
				rwLock.EnterReadLock();
				try {
					var rtn = new ArgMap();
					EntriesByHost byHostMap;
					if( !allServices.TryGetValue( svcName, out byHostMap ) ) {
						return null;
					}
					foreach( var kv in byHostMap ) {
						rtn[kv.Key] = kv.Value.RegInfo;
					}
					return rtn;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}

			/// <summary>
			/// Returns service name -&gt; RegInfo for one host. RegisterHostMap passes false, so
			/// its replaceAll comparison also sees entries flagged dontRegister.
			/// </summary>
			public ArgMap GetAllByHost( string hostId, bool ignoreDontRegister ) {
				rwLock.EnterReadLock();
				try {
					var rtn = new ArgMap();
					foreach( var kvSvc in allServices ) {
						ServiceEntry se;
						if( kvSvc.Value.TryGetValue( hostId, out se ) ) {
							ArgMap regInfo = se.RegInfo;
							if( regInfo == null ) {
								continue;
							}
							if( ignoreDontRegister && regInfo.GetBool( "dontRegister" ) == true ) {
								continue;
							}
							rtn[kvSvc.Key] = regInfo;
						}
					}
					return rtn;
				}
				finally {
					rwLock.ExitReadLock();
				}
			}

			/// <summary>
			/// Builds the per-host update format that RegisterHostMap consumes. For example,
			/// services A and B on host h1 with areAdding true give {h1: {replaceAll: true, add:
			/// {A: ..., B: ...}}}. The parent id is read once under the lock and fills any missing
			/// "parentId". Entries flagged dontRegister are skipped, so a host with only such
			/// entries does not appear.
			/// </summary>
			public ArgMap GetAllHosts( bool areAdding ) {
				var rootEntries = new ArgMap();
				string addRmKey = areAdding ? "add" : "remove";
				rwLock.EnterReadLock();
				try {
					string parentId = curParentId;
					foreach( var kvSvcName in allServices ) {
						foreach( var kvHost in kvSvcName.Value ) {
							string hostId = kvHost.Key;
							var regInfo = new ArgMap( kvHost.Value.RegInfo );
							if( regInfo.ContainsKey( "parentId" ) == false ) {
								regInfo["parentId"] = parentId;
							}
							if( regInfo.GetBool( "dontRegister" ) == true ) {
								continue;
							}
							ArgMap hostMap;
							if( !rootEntries.TryGetValue<ArgMap>( hostId, out hostMap ) ) {
								hostMap = new ArgMap();
								rootEntries[hostId] = hostMap;
								hostMap["replaceAll"] = true;
							}
							ArgMap serviceMap;
							if( !hostMap.TryGetValue<ArgMap>( addRmKey, out serviceMap ) ) {
								serviceMap = new ArgMap();
								hostMap[addRmKey] = serviceMap;
							}
							serviceMap[kvSvcName.Key] = regInfo;
						}
					}
				}
				finally {
					rwLock.ExitReadLock();
				}
				return rootEntries;
			}

			// Remove everything associated with hostId, return the remove map.
			public ArgMap RemoveHost( string hostId ) {
				var rmHostMap = new ArgMap();
				rwLock.EnterWriteLock();
				try {
					foreach( var kv in allServices ) {
						EntriesByHost hostMap = kv.Value;
						ServiceEntry se;
						if( hostMap.TryGetValue( hostId, out se ) ) {
							ArgMap regInfo = se.RegInfo;
							if( regInfo != null ) {
								hostMap.Remove( hostId );
								rmHostMap[kv.Key] = regInfo;
							}
						}
					}
					// A service name cannot be removed from allServices while the loop above
					// enumerates it. DoRemove checks the host map's Count after each removal even
					// when the key is absent, so this pass drops the service names left empty.
					DoRmRemotes( rmHostMap );
				}
				finally {
					rwLock.ExitWriteLock();
				}
				var removeHostMap = new ArgMap();
				removeHostMap["remove"] = rmHostMap;
				return new ArgMap {
					{ hostId, removeHostMap },
				};
			}

			public void Clear() {
				rwLock.EnterWriteLock();
				try {
					allServices.Clear();
				}
				finally {
					rwLock.ExitWriteLock();
				}
			}

			/// <summary>
			/// Set to the remote's id on connect and to null on disconnect. GetAllHosts uses it as
			/// the default "parentId".
			/// </summary>
			public void SetParentId( string parentId ) {
				curParentId = parentId;
			}
		}

		/// <summary>
		/// Holds pending per-host updates under listLock until the register worker drains them with
		/// RemoveAll.
		/// </summary>
		internal class SafeMapOfMaps {
			private object listLock = new object();
			private ArgMap sMap = new ArgMap();
			public void Add( string item, ArgMap val ) {
				lock( listLock ) {
					// A host already pending has the new update merged in with DeepAdd. Otherwise
					// val itself is stored, which is why callers hand in a deep clone.
					var hosts2Update = sMap.GetArgMap( item );
					if( hosts2Update == null ) {
						sMap[item] = val;
					}
					else {
						hosts2Update.DeepAdd( val );
					}
				}
			}

			public void AddAll( ArgMap toAdd ) {
				lock( listLock ) {
					sMap.Add( toAdd );
				}
			}

			public ArgMap RemoveAll() {
				lock( listLock ) {
					// The pending set is copied out and cleared under the same lock, so updates
					// added afterwards go into the next batch.
					var rtn = new ArgMap( sMap );
					sMap.Clear();
					return rtn;
				}
			}
		}

		/// <summary>
		/// Adding a handler calls FireChange straight away, so every subscribed handler, including
		/// the new one, receives the full current directory. Handlers run outside onChangeLock.
		/// </summary>
		internal event EventHandler<DirectoryChangeArgs> OnChange {
			add {
				lock( onChangeLock ) {
					_changeHandlers += value;
				}
				FireChange( null );
			}
			remove {
				lock( onChangeLock ) {
					_changeHandlers -= value;
				}
			}
		}

		internal class DirectoryChangeArgs : EventArgs {
			public ArgMap DirectoryMap { get; set; }
		}

		private object onChangeLock = new object();
		private SafeMapOfMaps hosts2Update = new SafeMapOfMaps();
		private object registerThreadLock = new object();
		/// <summary>
		/// Starts signalled, so waits made before any registration return at once.
		/// QueueRegisterWithRemote resets it, and the register worker sets it when it finds nothing
		/// left to send.
		/// </summary>
		EventWaitHandle registrationsCompleteEWH = new EventWaitHandle( true, EventResetMode.ManualReset );
		/// <summary>
		/// Set by PublishChanges. ResolveServiceAlias resets it and waits on it between lookups.
		/// </summary>
		EventWaitHandle newChangesEWH = new EventWaitHandle( false, EventResetMode.ManualReset );

		private EventHandler<DirectoryChangeArgs> _changeHandlers;
		private CommunicationManager cm;
		private LocalHandler lh;
		private string myTopic;
		private string remoteTopic;
		private string mMgrListTopic;
		private bool isClosed = false;
		private string remoteId = null;
		/// <summary>
		/// Guarded by registerThreadLock, so only one register worker is queued at a time.
		/// </summary>
		private bool registerThreadActive = false;
		/// <summary>
		/// needToStartQuery records a pending request for DoQueryRemoteVersion. didRemoteDisconnect
		/// tells that worker the remote dropped during its call, so the result is discarded.
		/// </summary>
		bool needToStartQuery = false, didRemoteDisconnect = false;
		/// <summary>
		/// Holds 0 or 1 and is changed with Interlocked.CompareExchange, so only one query worker
		/// runs at a time.
		/// </summary>
		private int remoteQueryActive = 0;
		/// <summary>
		/// When true, the next register pass sends the whole local directory instead of the pending
		/// deltas.
		/// </summary>
		private bool doInitialRegistration = false;
		private ArgMap emptyArgMap = new ArgMap();

		private ServicesMap localServicesMap;
		private ServicesMap remoteServicesMap;
		private Logger log;
		private MService mAgentSvc;

		/// <summary>
		/// Builds both maps and the "&lt;Agent-id&gt;" topic only. Start must be called afterwards
		/// to hook connection events and start the "&lt;agent&gt;" service.
		/// </summary>
		public DirectoryAgent( LocalHandler lh ) {
			this.lh = lh;
			cm = this.lh.cm;
			myTopic = "<Agent-" + cm.LocalNodeId + ">";
			log = LogManager.GetLogger( myTopic );
			localServicesMap = new ServicesMap( cm.LocalNodeId );
			remoteServicesMap = new ServicesMap( cm.LocalNodeId );
		}
		/// <summary>
		/// If the remote connects later, HostConnected starts another query, and
		/// QueryRemoteVersion's flag keeps it to one worker.
		/// </summary>
		public void Start() {
			cm.AddNodeConnectHandler( HostConnected );
			cm.AddNodeDisconnectHandler( null, HostDisconnected );
			QueryRemoteVersion();

			var rootServiceArgs = new ArgMap { { "dontRegister", true } };
			mAgentSvc = new MService( "<agent>", rootServiceArgs, cm );
			mAgentSvc.ServiceCalledCallback += serviceHandler;
			mAgentSvc.Start();
		}

		/// <summary>
		/// Fills in defaults on a deep clone, so the caller's map is never changed. The host comes
		/// from "hostId", else from the node in "path", else this node. For example, svcName
		/// "scope" with a null regInfo on node n1 gets hostId n1, path "//n1/i/scope" and svcType
		/// "service".
		/// </summary>
		public void AddLocalService( string svcName, ArgMap regInfo, Delegate handler ) {
			ArgMap newRegInfo = ( regInfo == null ) ? new ArgMap() : regInfo.DeepClone();
			newRegInfo["name"] = svcName;
			newRegInfo["host"] = CommunicationUtilities.GetHostName();
			string nodeId = newRegInfo.GetString( "hostId" );
			if( nodeId == null ) {
				var path = newRegInfo.GetString( "path" );
				if( path != null ) {
					var dest = new Destination( path, cm.LocalNodeId );
					nodeId = dest.DestinationNode;
					if( String.IsNullOrEmpty( nodeId ) ) {
						nodeId = cm.LocalNodeId;
					}
				}
				else {
					nodeId = cm.LocalNodeId;
				}
				newRegInfo["hostId"] = nodeId;
			}
			newRegInfo["addingHost"] = cm.LocalNodeId;
			if( newRegInfo.ContainsKey( "path" ) == false ) {
				newRegInfo["path"] = String.Format( System.Globalization.CultureInfo.InvariantCulture, "//{0}/i/{1}", nodeId, svcName );
			}
			if( newRegInfo.ContainsKey( "svcType" ) == false ) {
				newRegInfo["svcType"] = "service";
			}
			if( newRegInfo.ContainsKey( "libraryVersion" ) == false ) {
				newRegInfo["libraryVersion"] = cm.Version;
			}
			var svcEntry = new ServiceEntry( newRegInfo, handler );
			localServicesMap.Add( nodeId, svcName, svcEntry );

			// The update has the shape {nodeId: {add: {svcName: regInfo}}}. It is published first,
			// then a deep clone is queued so merging in hosts2Update cannot change the published
			// map.
			var updatesByHost = new ArgMap();
			var updateSvcMap = new ArgMap();
			updateSvcMap[svcName] = newRegInfo;
			updatesByHost["add"] = updateSvcMap;
			var allHostsMap = new ArgMap();
			allHostsMap[nodeId] = updatesByHost;
			PublishChanges( allHostsMap );
			if( newRegInfo.GetBool( "dontRegister", false ) == false ) {
				log.Debug( "Adding local " + svcName );
				hosts2Update.Add( nodeId, updatesByHost.DeepClone() );
				QueueRegisterWithRemote();
			}
			else {
				log.Debug( "Adding local " + svcName + ", no register" );
			}
		}

		/// <summary>
		/// Does nothing if the service is not held. The removal is published with the stored
		/// registration map.
		/// </summary>
		public void RemoveLocalService( string svcName, string hostId ) {
			var svcEntry = localServicesMap.Get( hostId, svcName );
			if( svcEntry == null ) {
				return;
			}
			localServicesMap.Remove( hostId, svcName );
			var updatesByHost = new ArgMap();
			var updateSvcMap = new ArgMap();
			updateSvcMap[svcName] = svcEntry.RegInfo;
			updatesByHost["remove"] = updateSvcMap;
			var allHostsMap = new ArgMap();
			allHostsMap[hostId] = updatesByHost;
			PublishChanges( allHostsMap );
			if( svcEntry.RegInfo.GetBool( "dontRegister", false ) == false ) {
				log.Debug( "Removing local " + svcName );
				hosts2Update.Add( cm.LocalNodeId, updatesByHost.DeepClone() );
				QueueRegisterWithRemote();
			}
			else {
				log.Debug( "Removing local " + svcName + " no register" );
			}
		}

		public ServiceEntry GetLocalServiceEntry( string svcName ) {
			return localServicesMap.GetWithPriority( svcName, cm.LocalNodeId );
		}

		/// <summary>
		/// Returns whatever CommunicationUtilities.WaitOne reports for registrationsCompleteEWH
		/// within the timeout.
		/// </summary>
		internal bool WaitForRegistrationComplete( long timeout ) {
			bool retVal = CommunicationUtilities.WaitOne( registrationsCompleteEWH, timeout );
			if( log.IsDebugEnabled ) {
				log.Debug( "Waiting complete: " + Convert.ToString( retVal, System.Globalization.CultureInfo.InvariantCulture ) );
			}
			return retVal;
		}

		/// <summary>
		/// The register worker sees isClosed at the top of its next pass and returns. Only the
		/// local map is cleared.
		/// </summary>
		public void Close() {
			isClosed = true;
			if( mAgentSvc != null ) {
				mAgentSvc.Close();
			}
			localServicesMap.Clear();
		}

		/// <summary>
		/// A snapshot of the local directory with the remote one added through ArgMap.Add.
		/// </summary>
		public ArgMap AllHostsMap {
			get {
				ArgMap rtn = localServicesMap.GetAll();
				rtn.Add( remoteServicesMap.GetAll() );
				return rtn;
			}
		}

		/// <summary>
		/// Resetting the event before each lookup means a change published after a failed lookup
		/// still wakes the wait. With a timeout of 2000, a miss at time 0 waits up to 2000 ms,
		/// retries on any publish, and returns null once the clock passes endTicks.
		/// </summary>
		public ArgMap ResolveServiceAlias( string svcName, long timeout ) {
			long endTicks = CommunicationUtilities.GetRelativeTimeMilliseconds() + timeout;
			for( ; ; ) {
				newChangesEWH.Reset();
				ArgMap info = FindService( svcName );
				if( info != null ) {
					return info;
				}
				long now = CommunicationUtilities.GetRelativeTimeMilliseconds();
				if( now > endTicks ) {
					return null;
				}
				CommunicationUtilities.WaitOne( newChangesEWH, endTicks - now );
			}
		}

		/// <summary>
		/// The local map wins outright. The remote map is asked only when no local host has the
		/// service. Within the chosen map, this node's entry is preferred, else the first host
		/// found.
		/// </summary>
		private ArgMap FindService( string svcName ) {
			ArgMap regInfoMap = localServicesMap.GetAllBySvc( svcName ) ?? remoteServicesMap.GetAllBySvc( svcName );
			if( regInfoMap == null ) {
				return null;
			}
			ArgMap localRegInfo = regInfoMap.GetArgMap( cm.LocalNodeId );
			if( localRegInfo != null ) {
				return localRegInfo;
			}
			return regInfoMap.Values.First() as ArgMap;
		}

		/// <summary>
		/// The delegate is copied under the lock and invoked outside it. The full directory is
		/// built only when a handler is subscribed.
		/// </summary>
		private void FireChange( Object o ) {
			EventHandler<DirectoryChangeArgs> thisChangeCopy;
			lock( onChangeLock ) {
				thisChangeCopy = _changeHandlers;
			}
			if( thisChangeCopy != null ) {
				ArgMap dirMap = localServicesMap.GetAll();
				dirMap.DeepAdd( remoteServicesMap.GetAll() );
				var dca = new DirectoryChangeArgs { DirectoryMap = dirMap };
				thisChangeCopy( this, dca );
			}
		}

		/// <summary>
		/// Handles operations called on the "&lt;agent&gt;" service. An exception is logged, and no
		/// response is sent from the catch block.
		/// </summary>
		private void serviceHandler( ServiceParameters sp ) {
			try {
				log.Debug( "Processing " + sp.OperationId );
				switch( sp.OperationId ) {
					// The caller's DoQueryRemoteVersion accepts the reply only if "from" matches
					// the node it called.
					case "getPubTopic":
						var retVal = new ArgMap();
						retVal["topic"] = myTopic;
						retVal["from"] = cm.LocalNodeId;
						sp.ResponseCallback( retVal, null );
						break;
					case "Register":
						ChildRegister( sp.Payload );
						// Don't let the requester timeout, while we do possibly lengthy remote register.
						sp.ResponseCallback( emptyArgMap, null );
						break;
					case "<echo>":
						sp.ResponseCallback( sp.Payload, null );
						break;
					default:
						string errMsg = "Unknown DirAgent service opId: " + sp.OperationId;
						log.Error( errMsg );
						sp.ResponseCallback( null, errMsg );
						break;
				}
			}
			catch( Exception e ) {
				log.Error( "Exception handling service opId=" + sp.OperationId, e );
			}
		}

		/// <summary>
		/// A child's host map is merged into localServicesMap, so this node forwards the child's
		/// services to its own parent. An initial registration republishes the whole local
		/// directory and forces a full send upstream, while other registrations forward the child's
		/// map as received. The wait of up to 5000 ms delays the Register reply until the upstream
		/// send finishes or the wait ends.
		/// </summary>
		private void ChildRegister( ArgMap payload ) {
			ArgMap hostIdToRegInfo = payload.GetArgMap( "hostIdMap" );
			RegisterHostMap( hostIdToRegInfo, localServicesMap, null );
			hosts2Update.AddAll( hostIdToRegInfo );
			if( payload.GetBool( "initial" ) ) {
				PublishChanges( localServicesMap.GetAllHosts( true ) );
			}
			else {
				PublishChanges( hostIdToRegInfo );
			}
			if( payload.GetBool( "initial" ) ) {
				doInitialRegistration = true;
			}
			QueueRegisterWithRemote();
			WaitForRegistrationComplete( 5000 );
			log.Debug( "Registration w/ parent complete" );
		}

		/// <summary>
		/// Each host's value must be an ArgMap. currentAll is captured before the adds. For
		/// example, host h holding A and B receives replaceAll with add {B, C}: after the adds h
		/// holds A, B and C, toRm becomes {A}, and the removal leaves B and C. Removals are keyed
		/// by each registration's own "hostId" field.
		/// </summary>
		private void RegisterHostMap( ArgMap allHostMap, ServicesMap serviceMap, string ignoreAddHost ) {
			foreach( var kvHost in allHostMap ) {
				var updateMap = ( ArgMap ) kvHost.Value;
				ArgMap toAdd = updateMap.GetArgMap( "add", emptyArgMap );
				ArgMap toRm = updateMap.GetArgMap( "remove", emptyArgMap );
				bool replaceAll = updateMap.GetBool( "replaceAll" );
				string hostId = kvHost.Key;
				// With replaceAll, every service now held for the host but missing from "add" is
				// removed, and any "remove" list sent along is ignored. The list is built in a new
				// map, so neither the caller's map nor the shared empty map is written.
				if( replaceAll ) {
					ArgMap currentAll = serviceMap.GetAllByHost( hostId, false );
					serviceMap.AddRemotes( hostId, toAdd, ignoreAddHost );
					toRm = new ArgMap();
					foreach( var kv in currentAll ) {
						string svcName = kv.Key;
						if( !toAdd.ContainsKey( svcName ) ) {
							toRm.Add( svcName, kv.Value );
						}
					}
				}
				else {
					serviceMap.AddRemotes( hostId, toAdd, ignoreAddHost );
				}
				serviceMap.RmRemotes( toRm );
				if( log.IsDebugEnabled ) {
					log.Debug( "Adding, host=" + hostId + "\n" + Json.Encode( toAdd, 2 ) );
					log.Debug( "Removing, host=" + hostId + "\n" + Json.Encode( toRm, 2 ) );
				}
			}
		}

		/// <summary>
		/// Only the remote node matters here. It becomes the parent id, and a new query is started.
		/// </summary>
		private void HostConnected( string host, string causedby ) {
			if( host == cm.RemoteNodeId ) {
				log.Info( "### Remote connected" );
				remoteId = cm.RemoteNodeId;
				SetParentId( cm.RemoteNodeId );
				QueryRemoteVersion();
			}
		}
		/// <summary>
		/// For the remote, each topic is copied and nulled before unsubscribing. The removal map is
		/// built before the remote map is cleared, so subscribers learn what vanished. Any other
		/// host has its entries removed from both maps, and the combined removal is published once.
		/// </summary>
		private void HostDisconnected( string hostId, string causedby ) {
			ArgMap allHostsToRm = null;
			if( hostId == remoteId ) {
				log.Info( "### Remote disconnected" );
				remoteId = null;
				didRemoteDisconnect = true;
				needToStartQuery = false;
				string t = remoteTopic;
				remoteTopic = null;
				if( t != null ) {
					cm.RemoveSubscriber( t, RemotePubHandler );
				}
				t = mMgrListTopic;
				mMgrListTopic = null;
				if( t != null ) {
					cm.RemoveSubscriber( t, RemoteMMgrPubHandler );
				}
				SetParentId( null );
				allHostsToRm = remoteServicesMap.GetAllHosts( false );
				remoteServicesMap.Clear();
				PublishChanges( allHostsToRm );
				return;
			}
			allHostsToRm = localServicesMap.RemoveHost( hostId );
			allHostsToRm.DeepAdd( remoteServicesMap.RemoveHost( hostId ) );
			PublishChanges( allHostsToRm );
		}

		/// <summary>
		/// The flag is set before the CompareExchange, so either a running worker sees it at its
		/// next check or its finally block starts a new worker.
		/// </summary>
		private void QueryRemoteVersion() {
			needToStartQuery = true;
			if( Interlocked.CompareExchange( ref remoteQueryActive, 1, 0 ) == 0 ) {
				MThreadPool.QueueUserWorkItem( DoQueryRemoteVersion );
			}
		}

		/// <summary>
		/// Tries the "&lt;agent&gt;" protocol first, accepting a reply only when "from" equals the
		/// current remote id. Otherwise it asks "mManager" and treats any reply as the older
		/// protocol. Both paths subscribe, queue the full local directory and force an initial
		/// registration. The loop ends when no new request is pending or no remote is set.
		/// </summary>
		private void DoQueryRemoteVersion() {
			try {
				while( true ) {
					var hostIdToBeat = cm.RemoteNodeId;
					// Cleared before the calls, which can block for up to 30 s. A disconnect
					// during them makes the loop restart, and HostDisconnected has cleared
					// needToStartQuery, so the loop exits unless a reconnect asked again.
					didRemoteDisconnect = false;
					if( !needToStartQuery || String.IsNullOrEmpty( hostIdToBeat ) ) {
						break;
					}
					needToStartQuery = false;
					ArgMap retmap = null;
					try {
						retmap = cm.CallWait( hostIdToBeat, "<agent>", "getPubTopic", null, 30000 );
					}
					catch( Exception e ) {
						log.Info( "Unable to contact remote DirAgent", e );
					}
					if( didRemoteDisconnect ) {
						continue;
					}
					if( retmap != null && cm.RemoteNodeId.Equals( retmap.GetString( "from" ) ) ) {
						log.Info( "%%% Contacted remote agent" );
						remoteTopic = retmap.GetString( "topic" );
						// With no topic, the loop returns to its top check and exits unless a new
						// request came in.
						if( remoteTopic == null ) {
							continue;
						}
						remoteId = hostIdToBeat;
						cm.AddSubscriber( remoteTopic, RemotePubHandler );
						hosts2Update.AddAll( localServicesMap.GetAllHosts( true ) );
						doInitialRegistration = true;
						QueueRegisterWithRemote();
						break;
					}
					try {
						var mMgrInfo = new ArgMap();
						string[] list = new string[1];
						list[0] = "GetMMgrListTopic";
						mMgrInfo["list"] = list;
						retmap = cm.CallWait( hostIdToBeat, "mManager", "GetProperties", mMgrInfo, 30000 );
					}
					catch( Exception e ) {
						log.Info( "Unable to contact mManager to get dir list", e );
					}
					if( didRemoteDisconnect ) {
						continue;
					}
					// This branch does not break. The top check ends the loop unless another query
					// was requested meanwhile.
					if( retmap != null ) {
						// Remote service is an old mLink.
						log.Info( "Contacted remote old mManager" );
						remoteId = hostIdToBeat;
						mMgrListTopic = "<mLink Registration>";
						cm.AddSubscriber( mMgrListTopic, RemoteMMgrPubHandler );
						hosts2Update.AddAll( localServicesMap.GetAllHosts( true ) );
						doInitialRegistration = true;
						QueueRegisterWithRemote();
					}
				}
			}
			finally {
				remoteQueryActive = 0;
				// A request that came after the last check, while the flag was still set, starts
				// the next worker here.
				if( needToStartQuery && !String.IsNullOrEmpty( cm.RemoteNodeId ) ) {
					QueryRemoteVersion();
				}
			}
		}

		/// <summary>
		/// The parent's publications are merged, skipping entries this node added, then republished
		/// on this node's topic so its own subscribers see them. Locking the map object serialises
		/// this with RemoteMMgrPubHandler, since ServicesMap's own lock covers only one call at a
		/// time.
		/// </summary>
		private void RemotePubHandler( string topic, ArgMap payload ) {
			ArgMap hostIdToRegInfo = payload.GetArgMap( "hostIdMap" );
			lock( remoteServicesMap ) {
				RegisterHostMap( hostIdToRegInfo, remoteServicesMap, cm.LocalNodeId );
			}
			PublishChanges( hostIdToRegInfo );
		}

		/// <summary>
		/// Turns the old manager list into the add/replaceAll/remove format for RegisterHostMap.
		/// notSeenYet starts as the whole remote directory, matched entries are struck off, and
		/// what remains becomes removals.
		/// </summary>
		private void RemoteMMgrPubHandler( string topic, ArgMap payload ) {
			var addMap = new ArgMap();
			lock( remoteServicesMap ) {
				var notSeenYet = remoteServicesMap.GetAll();
				foreach( ArgMap aMgr in payload.GetArgList( "mManagerList" ) ) {
					string path = aMgr.GetString( "path" );
					string id = aMgr.GetString( "id" );
					string svcName;
					Destination dest = null;
					if( path != null ) {
						dest = new Destination( path, cm.LocalNodeId );
						svcName = dest.ServiceName;
					}
					else {
						svcName = aMgr.GetString( "name" );
					}
					notSeenYet.Remove( svcName );
					// Entries for this node are skipped only after they have been struck off
					// notSeenYet.
					if( cm.LocalNodeId == id ) {
						continue;
					}
					var regInfo = remoteServicesMap.Get( id, "mManager" );
					// A manager is updated only when its sequenceNum exceeds the stored one.
					// Stored 5 and incoming 6 counts as changed, while incoming 5 does not. A
					// missing stored value counts as long.MinValue and a missing incoming value as
					// long.MaxValue, so either case counts as changed.
					long prevSeq = regInfo != null ? regInfo.RegInfo.GetLong( "sequenceNum", long.MinValue ) : long.MinValue;
					bool changed = aMgr.GetLong( "sequenceNum", long.MaxValue ) > prevSeq;
					if( changed ) {
						ArgMap addThisService = aMgr.DeepClone();
						addThisService.Remove( "registrations" );
						if( !addThisService.ContainsKey( "hostId" ) ) {
							addThisService["hostId"] = ( dest != null ) ? dest.DestinationNode : id;
						}
						AddService2All( addMap, id, svcName, addThisService );
					}
					// Add the services in this mgr entry.
					var svcTypes = new List<string>();
					svcTypes.Add( "services" );
					svcTypes.Add( "plugins" );
					foreach( var kvSvcType in svcTypes ) {
						foreach( var aSvcObj in aMgr.GetArgMap( "registrations|" + kvSvcType ).Values ) {
							var aSvc = ( ArgMap ) aSvcObj;
							var regInfo2 = aSvc.DeepClone();
							var svcName2 = aSvc.GetString( "name" );
							var nodeParent = new Destination( aSvc.GetString( "path" ), cm.LocalNodeId ).DestinationNode;
							var addingHost = aSvc.GetString( "addingHost" );
							if( String.IsNullOrEmpty( nodeParent ) || addingHost == cm.LocalNodeId ) {
								continue;
							}
							if( changed ) {
								regInfo2["parentId"] = id;
								regInfo2["hostId"] = nodeParent;
								AddService2All( addMap, nodeParent, svcName2, regInfo2 );
							}
							notSeenYet.Remove( svcName2 + "|" + nodeParent );
						}
					}
				}
				// Outer keys of notSeenYet are service names and inner keys are host ids, which
				// matches the argument order RemoveService2All expects.
				foreach( var kvHostSvcs in notSeenYet ) {
					foreach( var kvSvcRegInfo in ( ( ArgMap ) kvHostSvcs.Value ) ) {
						RemoveService2All( addMap, kvSvcRegInfo.Key, kvHostSvcs.Key, ( ArgMap ) kvSvcRegInfo.Value );
					}
				}
				RegisterHostMap( addMap, remoteServicesMap, null );
			}
			PublishChanges( addMap );
		}


		// Kludge- remote mManager's version of which things are "owned" by him.
		private static void RemoveService2All( ArgMap addAllHostMap, string hostId, string svcName, ArgMap regInfo ) {
			var thisHost = addAllHostMap.GetArgMap( hostId );
			var rmMap = new ArgMap();
			if( thisHost == null ) {
				thisHost = new ArgMap();
				addAllHostMap[hostId] = thisHost;
				thisHost["remove"] = rmMap;
			}
			else {
				rmMap = thisHost.GetArgMap( "remove" );
			}
			if( !thisHost.GetBool( "replaceAll" ) ) {
				rmMap[svcName] = regInfo;
			}
		}

		/// <summary>
		/// The first add for a host marks it replaceAll, so RegisterHostMap drops that host's
		/// services that are absent from this message.
		/// </summary>
		private static void AddService2All( ArgMap addAllHostMap, string hostId, string svcName, ArgMap regInfo ) {
			var thisHost = addAllHostMap.GetArgMap( hostId );
			var addMap = new ArgMap();
			if( thisHost == null ) {
				thisHost = new ArgMap();
				addAllHostMap[hostId] = thisHost;
				thisHost["add"] = addMap;
				thisHost["replaceAll"] = true;
			}
			else {
				addMap = thisHost.GetArgMap( "add" );
			}
			addMap[svcName] = regInfo;
		}

		private void SetParentId( string parentId ) {
			localServicesMap.SetParentId( parentId );
		}

		/// <summary>
		/// If a worker is already active, it drains hosts2Update again on its next pass, so new
		/// pending updates are still sent.
		/// </summary>
		private void QueueRegisterWithRemote() {
			lock( registerThreadLock ) {
				if( registerThreadActive ) {
					return;
				}
				registerThreadActive = true;
			}
			log.Info( "%%% Starting register w/ remote thread" );
			registrationsCompleteEWH.Reset();
			MThreadPool.QueueUserWorkItem( DoRegisterWithRemoteAgent );
		}

		/// <summary>
		/// An empty map publishes nothing, fires no event and wakes no waiter. The payload
		/// {hostIdMap: ...} is the shape RemotePubHandler and ChildRegister read.
		/// </summary>
		private void PublishChanges( ArgMap hostUpdateMap ) {
			if( hostUpdateMap.Count == 0 ) {
				return;
			}
			newChangesEWH.Set();
			log.Info( "Publishing changes" );
			var changes = new ArgMap();
			changes["hostIdMap"] = hostUpdateMap;
			cm.Publish( myTopic, changes );
			FireChange( null );
		}

		// Don't return until all pending updates are registered.
		private void DoRegisterWithRemoteAgent() {
			try {
				for( ; ; ) {
					if( isClosed ) {
						return;
					}
					// An initial pass replaces the drained deltas with the full directory, which
					// already contains them. The worker exits, setting the completion event, when
					// no remote is known or a non-initial pass has nothing to send.
					bool initialRegister = doInitialRegistration;
					string remoteHostId = remoteId;
					ArgMap allHosts2Remote;
					lock( registerThreadLock ) {
						allHosts2Remote = hosts2Update.RemoveAll();
						if( initialRegister ) {
							allHosts2Remote = localServicesMap.GetAllHosts( true );
						}
						if( ( remoteHostId == null ) || ( !initialRegister && ( allHosts2Remote.Count == 0 ) ) ) {
							log.Debug( "Registration w/ remote complete" );
							registerThreadActive = false;
							registrationsCompleteEWH.Set();
							return;
						}
					}
					bool registered = false;
					if( remoteTopic != null ) {
						log.Info( "Registering w/ remote agent" );
						var payload = new ArgMap();
						payload["from"] = cm.LocalNodeId;
						payload["hostIdMap"] = PrepareForRegister( allHosts2Remote );
						payload["initial"] = initialRegister;
						try {
							cm.CallWait( remoteHostId, "<agent>", "Register", payload, 30000 );
							if( initialRegister ) {
								doInitialRegistration = false;
							}
							registered = true;
						}
						catch( Exception e ) {
							log.Trace( "Exception registering with remote: ", e );
						}
					}
					else if( mMgrListTopic != null ) {
						log.Info( "Registering w/ old remote mManager" );
						var addList = PrepareForMgrRegister( allHosts2Remote, "add" );
						var rmList = PrepareForMgrRegister( allHosts2Remote, "remove" );
						try {
							if( addList != null ) {
								cm.CallWait( remoteHostId, "mManager", "Register", addList, 5000 );
							}
							if( rmList != null ) {
								cm.CallWait( remoteHostId, "mManager", "DeRegister", rmList, 5000 );
							}
							// With nothing to add or remove, the manager list is fetched from
							// "<mLink>" and processed as if it had been published.
							if( addList == null && rmList == null ) {
								var mngrInfo = new ArgMap();
								string[] list = new string[1];
								list[0] = "mManagerList";
								mngrInfo["list"] = list;
								var retm = cm.CallWait( remoteHostId, "<mLink>", "GetProperties", mngrInfo, 30000 );
								RemoteMMgrPubHandler( String.Empty, retm );
							}
							registered = true;
							if( initialRegister ) {
								doInitialRegistration = false;
							}
						}
						catch( Exception e ) {
							log.Trace( "Exception registering with remote mManager: ", e );
						}
					}
					// A failed or skipped send sleeps 500 ms and forces a full resend, since the
					// drained batch is gone. This also applies while neither topic is known, until
					// one is set or remoteId becomes null.
					if( !registered ) {
						// We haven't confirmed the remote received the data we're sending.
						if( !isClosed ) {
							CommunicationUtilities.Sleep( 500 );
							doInitialRegistration = true; // No matter what, we must retry this even if there
							// are no further changes to register remote.
						}
					}
				}
			}
			catch( Exception e ) {
				// Clearing the flag lets a later QueueRegisterWithRemote start a new worker.
				registerThreadActive = false;
				log.Error( "Exception registering w/ remote: ", e );
			}
		}

		/// <summary>
		/// Copies each host's "add" and "remove" maps. Every added registration is deep-cloned,
		/// stamped with this node as addingHost, and given the current remote id as parentId unless
		/// it already has one. A "replaceAll" flag in the input is not copied to the output.
		/// </summary>
		private ArgMap PrepareForRegister( ArgMap allHosts2Remote ) {
			var retMap = new ArgMap();
			string parentId = remoteId;
			foreach( var kv in allHosts2Remote ) {
				var data = ( ArgMap ) kv.Value;
				var addMap = data.GetArgMap( "add" );
				var rtn = new ArgMap();
				rtn["remove"] = data.GetArgMap( "remove" );
				retMap[kv.Key] = rtn;
				if( addMap == null ) {
					continue;
				}
				var outerMap = new ArgMap();
				foreach( var kvOut in addMap ) {
					var outMap = ( ArgMap ) kvOut.Value;
					var cloned = outMap.DeepClone();
					cloned["addingHost"] = cm.LocalNodeId;
					cloned["parentId"] = cloned.GetString( "parentId", parentId );
					outerMap[kvOut.Key] = cloned;
				}
				rtn["add"] = outerMap;
			}

			return retMap;
		}

		/// <summary>
		/// Regroups registrations into lists by their "svcType". For example, adds A and B that
		/// both have svcType "service" give {service: [A, B]}. Entries flagged dontRegister are
		/// left out. A null result tells the caller to skip that call.
		/// </summary>
		private ArgMap PrepareForMgrRegister( ArgMap allHosts2Remote, string addRmKey ) {
			var rtn = new ArgMap();
			foreach( var kvHost in allHosts2Remote ) {
				foreach( var kvSvcName in ( ( ArgMap ) kvHost.Value ).GetArgMap( addRmKey, emptyArgMap ) ) {
					var rawInfo = ( ArgMap ) kvSvcName.Value;
					var regInfo = rawInfo.DeepClone();
					if( regInfo.GetBool( "dontRegister" ) == true ) {
						continue;
					}
					string svcType = regInfo.GetString( "svcType" );
					ArgList serviceType = rtn.GetArgList( svcType );
					if( serviceType == null ) {
						serviceType = new ArgList();
						rtn[svcType] = serviceType;
					}
					regInfo["addingHost"] = cm.LocalNodeId;
					serviceType.Add( regInfo );
				}
			}
			if( rtn.Count == 0 ) {
				rtn = null;
			}
			return rtn;
		}
	}
}
