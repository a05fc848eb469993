/*
 * Acts as the local endpoint of a communication manager node. It receives the messages the manager
 * hands to this node, fans published messages out to subscriber delegates, dispatches service
 * calls to locally registered handlers, and matches incoming responses to calls this node made.
 * Outgoing calls are tracked in two tables, one keyed by a unique response key and one by
 * destination host, both guarded by the lock shared with the manager. A 500 ms timer expires calls
 * that wait too long, and a node disconnect fails the calls bound to that node; whichever path
 * removes an entry under the lock is the one that invokes its callbacks. Initialize must run after
 * construction to register handlers and start the timer, and Dispose undoes those registrations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.CommunicationsFabric.Protocol {

	internal class LocalHandler : IDisposable {
		/// <summary>
		/// The same object as the manager's HandlerDictLock, so this handler and the manager
		/// serialize on one lock; it guards the subscriber tables and both call-tracking tables.
		/// </summary>
		private object dictLock;

		private Timer timeoutTimer;

		private Logger log;

		private string cbHost;

		private LoggerCallback cbLogObj;

		/// <summary>
		/// Static, so the array built for the echo service is shared by every instance and is
		/// rebuilt only when a request asks for a different size.
		/// </summary>
		private static double[] addArray = null;

		/// <summary>
		/// Topic that TraceCb republishes traced messages to; null means tracing is off.
		/// </summary>
		private string traceTopic;

		private bool disposed;

		internal CommunicationManager cm { get; set; }

		internal delegate void ServiceRelayFunc(RawMessage msg);

		/// <summary>
		/// Maps a normalized topic to a multicast delegate of subscribers for messages that arrive
		/// through the manager; a topic is present only while at least one subscriber remains.
		/// </summary>
		private Dictionary<string, SubscriberCallback>
			subscribers = new Dictionary<string, SubscriberCallback>();

		/// <summary>
		/// Subscribers reached only through PublishLocal, which calls them directly on the
		/// publishing thread without going through the manager.
		/// </summary>
		private Dictionary<string, SubscriberCallback>
			localSubscribers = new Dictionary<string, SubscriberCallback>();

		private CommunicationUtilities.MessageCounter _messageCounter = new CommunicationUtilities.MessageCounter();

		/// <summary>
		/// Bookkeeping for one outstanding call: the response key it waits on, the node it was sent
		/// to, its callbacks and its deadline. Close drops the callbacks so a second completion
		/// path finds nothing to call.
		/// </summary>
		private class CallInfo {

			internal CallInfo(string respKey, string hostId) {
				// The start is taken when the entry is built, so Call subtracts the time it
				// already spent from the timeout to keep the deadline measured from when Call
				// began.
				this.TimeoutStart = CommunicationUtilities.GetRelativeTimeMilliseconds();
				this.responseKey = respKey;
				this.hostId = hostId;
			}

			internal CallSuccessCallback ResponseCb { get; set; } = null;

			/// <summary>
			/// Holds either a CallMessageErrorCallback or a CallErrorCallback; CallErrorCb tells
			/// them apart at invocation time.
			/// </summary>
			internal object ErrorCb { get; set; } = null;

			internal long TimeoutStart { get; private set; }

			internal long TimeoutMilliseconds { get; set; }

			internal string responseKey { get; set; } = null;

			internal string hostId { get; set; } = null;

			internal void Close() {
				this.ResponseCb = null;
				this.ErrorCb = null;
			}
		}

		/// <summary>
		/// Outstanding calls by response key; ResponseService, the timer, disconnects and Dispose
		/// all remove from here under dictLock.
		/// </summary>
		private Dictionary<string, CallInfo>
			resp2CallInfo = new Dictionary<string, CallInfo>();

		/// <summary>
		/// The same calls grouped by the node they wait on, so a disconnect can fail every call
		/// bound to that node without scanning all calls.
		/// </summary>
		private Dictionary<string, List<CallInfo>>
			destHost2CallInfo = new Dictionary<string, List<CallInfo>>();

		internal DirectoryAgent DirAgent { get; private set; } = null;

		internal CommunicationDirectory CommDir { get; private set; } = null;

		private EventWaitHandle mMgrConnectedEWH = new EventWaitHandle(false, EventResetMode.ManualReset);

		/// <summary>
		/// Takes the manager's lock and builds the directory agent and directory; nothing is
		/// registered with the manager until Initialize runs.
		/// </summary>
		internal LocalHandler(CommunicationManager cm) {

			this.cm = cm;

			this.dictLock = cm.HandlerDictLock;

			log = LogManager.GetLogger("LocalHandler-" + this.cm.LocalNodeId);

			DirAgent = new DirectoryAgent(this);

			CommDir = new CommunicationDirectory(cm, DirAgent);
		}

		/// <summary>
		/// Registers DeliverMessage as the handler for this node, maps the local node id, the empty
		/// name and the service node name onto this host, and adds the echo and debug services with
		/// dontRegister set. A null node name subscribes HostDisconnectHandler to every node's
		/// disconnect. The timeout check then runs every 500 ms, first after 500 ms.
		/// </summary>
		internal void Initialize() {
			((ICommMgrInternal)cm).AddHostHandler("", cm.LocalNodeId, DeliverMessage);

			((ICommMgrInternal)cm).AddHostMap(cm.LocalNodeId, "");
			((ICommMgrInternal)cm).AddHostMap(string.Empty, "");
			((ICommMgrInternal)cm).AddHostMap(cm.ServiceNode, "");

			ArgMap registrationArgs = new ArgMap { { "dontRegister", true } };

			cm.AddService("<echo>", new ServiceNoWaitCallback(EchoCb), registrationArgs);

			cm.AddService("<debug>", new ServiceNoWaitCallback(DebugService), registrationArgs);

			cm.AddNodeDisconnectHandler(null, HostDisconnectHandler);

			timeoutTimer = new Timer(CheckForCallbackTimeout, null, 500, 500);

			DirAgent.Start();
		}

		/// <summary>
		/// Runs on a timer thread. Expired entries are collected and removed while the lock is
		/// held, and their error callbacks run only after it is released, so a callback that calls
		/// back into this handler cannot deadlock on dictLock.
		/// </summary>
		internal void CheckForCallbackTimeout(object obj) {
			ArgMap expiredOps = new ArgMap();
			lock (dictLock) {
				long time = CommunicationUtilities.GetRelativeTimeMilliseconds();
				foreach (string resKey in resp2CallInfo.Keys) {
					CallInfo ci = resp2CallInfo[resKey];
					// A timeout of 0 means the entry is never expired here; it ends only by
					// response, disconnect or disposal.
					if (ci.TimeoutMilliseconds == 0) {
						continue;
					}
					// Example: TimeoutStart 1,000, TimeoutMilliseconds 29,800; at time 30,801 the
					// difference is 29,801, greater than 29,800, so the call expires.
					if (time - ci.TimeoutStart > ci.TimeoutMilliseconds) {
						expiredOps[resKey] = ci;
					}
				}
				// Removal happens in a second loop because resp2CallInfo cannot be changed while
				// its Keys are being enumerated.
				foreach (string key in expiredOps.Keys) {
					CallInfo ci = (CallInfo)expiredOps[key];
					RemoveResponse(ci);
				}
			}
			foreach (string resKey in expiredOps.Keys) {
				CallInfo ci = (CallInfo)expiredOps[resKey];
				string failure = "Timeout for response " + resKey + " after " +
					Convert.ToString(ci.TimeoutMilliseconds, CultureInfo.InvariantCulture) + " mS";
				CallErrorCb(ci.ErrorCb, failure, MessageErrorCode.Timeout);
				// Close runs after the callback so the entry cannot be completed again by a late
				// response.
				ci.Close();
			}
			expiredOps.Clear();
		}

		private void CallErrorCb(object cb, string failure, MessageErrorCode code) {
			CallErrorCb(cb, new MessageException(failure, code));
		}

		/// <summary>
		/// Every failure is logged at debug level; with a null callback that is all that happens. A
		/// callback of any other delegate type throws InvalidOperationException back to the caller.
		/// </summary>
		private void CallErrorCb(object cb, MessageException me) {
			log.Debug(me.Message);
			if (cb != null) {
				if (cb is CallMessageErrorCallback) {
					((CallMessageErrorCallback)cb)(me);
				} else if (cb is CallErrorCallback) {
					((CallErrorCallback)cb)(me.Message);
				} else {
					throw new InvalidOperationException("Unknown error callback type: " +
						cb.GetType().FullName);
				}
			}
		}

		/// <summary>
		/// Fails every outstanding call whose tracked destination is the disconnected node. The
		/// list is copied before removal because RemoveResponse removes from the very list being
		/// iterated.
		/// </summary>
		private void HostDisconnectHandler(string hostId, string causedBy) {
			List<CallInfo> disconnectedList = null;
			lock (dictLock) {
				disconnectedList = destHost2CallInfo.ContainsKey(hostId) ? destHost2CallInfo[hostId] : null;
				if (disconnectedList == null) {
					return;
				}
				disconnectedList = new List<CallInfo>(disconnectedList);
				foreach (CallInfo dci in disconnectedList) {
					RemoveResponse(dci);
				}
			}
			foreach (CallInfo dci in disconnectedList) {
				string failure = "Host disconnected while waiting for response";
				CallErrorCb(dci.ErrorCb, failure, MessageErrorCode.Disconnected);
				dci.Close();
			}
		}

		/// <summary>
		/// Must be called with dictLock held. It relies on destHost2CallInfo holding a list for
		/// every non-null hostId, which Call guarantees by adding one whenever it records a
		/// destination.
		/// </summary>
		private void RemoveResponse(CallInfo ci) {
			resp2CallInfo.Remove(ci.responseKey);
			string host = ci.hostId;
			if (host != null) {
				destHost2CallInfo[host].RemoveAll((info) => info == ci);
			}
		}

		/// <summary>
		/// Replies with a deep copy of the request payload. If removeKey is present, the entry
		/// named by its value is removed; if addKey is present, an array of addKeySize doubles 0,
		/// 1, 2, ... is stored under that name, for example size 3 gives [0, 1, 2]. The host name
		/// and entry program module name are added before responding.
		/// </summary>
		private void EchoCb(ServiceParameters sp) {
			ArgMap nArg = sp.Payload.DeepClone();
			if (nArg.Contains("removeKey")) {
				string rmKey = nArg.GetString("removeKey");
				nArg.Remove(rmKey);
			}
			if (nArg.Contains("addKey")) {
				string addKey = nArg.GetString("addKey");
				int size = nArg.GetInt("addKeySize");
				if (addArray == null || size != addArray.Length) {
					addArray = new double[size];
					for (int i = 0; i < size; ++i) {
						addArray[i] = i;
					}
				}
				nArg.Add(addKey, addArray);
			}

			// Adding host and program name (host from .NET and program name from Assembly)
			string host = Dns.GetHostName();
			nArg["echoHostDns"] = host;

			Assembly a = Assembly.GetEntryAssembly();
			if (a != null) {
				nArg["echoProg"] = a.ManifestModule.Name;
			}

			sp.ResponseCallback(nArg, null);
		}

		/// <summary>
		/// Routes debug requests by operation id; an unknown id gets an error response naming it.
		/// memUsage is the only operation moved to the thread pool, so it responds asynchronously.
		/// </summary>
		protected void DebugService(ServiceParameters parameters) {
			string opId = parameters.OperationId;

			if ("Counters".Equals(opId)) {
				CountersService(parameters);
			} else if ("ListTables".Equals(opId)) {
				ListTableService(parameters);
			} else if ("LogRelay".Equals(opId)) {
				LogRelayService(parameters);
			} else if ("HostInfo".Equals(opId)) {
				HostInfoService(parameters);
			} else if ("Trace".Equals(opId)) {
				TraceService(parameters);
			} else if ("WaitingCallsTest".Equals(opId)) {
				ArgMap res = new ArgMap();
				lock (dictLock) {
					res["resp2CallInfo"] = resp2CallInfo.Count;
					// Sums the lengths of all per-node lists, so it counts calls that have a
					// tracked destination node.
					res["destHost2CallInfo"] = destHost2CallInfo.Values.Select((hostMap) => hostMap.Count).Sum();
				}
				parameters.ResponseCallback(res);
			} else if ("memUsage".Equals(opId)) {
				MThreadPool.QueueUserWorkItem(() => MemoryUsageService(parameters));
			} else {
				parameters.ResponseCallback(null, "Unknown opId: " + opId);
			}
		}

		/// <summary>
		/// Any exception is returned to the caller as a ServiceHandlerException error instead of
		/// escaping to the thread pool.
		/// </summary>
		private void MemoryUsageService(ServiceParameters sp) {
			try {
				long allHeaps = 1;
				long privateBytes = -1;

				ArgMap result = new ArgMap();
				result["allHeaps"] = allHeaps;
				result["private"] = privateBytes;
				result["id"] = cm.LocalNodeId;
				sp.ResponseCallback(result);
			} catch (Exception ex) {
				sp.ResponseError(
					new MessageException("Exception getting memory usage: " + ex.ToString(),
					MessageErrorCode.ServiceHandlerException));
			}
		}

		/// <summary>
		/// A non-null destParm turns tracing on by installing TraceCb as the manager's trace hook;
		/// a null one clears the hook. The response is an empty map either way.
		/// </summary>
		private void TraceService(ServiceParameters sParameters) {
			traceTopic = sParameters.Payload.GetString("destParm");
			cm.TraceHook = traceTopic == null ? null : new HandlerDeliveryFunc(TraceCb);
			sParameters.ResponseCallback(new ArgMap(), null);
		}

		private void TraceCb(RawMessage message) {
			if (traceTopic == null) {
				return;
			}
			// Don't log here if logging to where we're logging
			if (traceTopic.Equals(message.Topic)) {
				return;
			}

			ArgMap newPayload = message.ToArgMap();
			// Don't use this time for delivery timeouts, we measure relative times with StopWatch	
			// Is only really for relative times
			newPayload["traceTimestamp"] = CommunicationUtilities.GetRelativeTimeMilliseconds();

			// The copy is published as a new pub message, so every subscriber of the trace topic
			// receives it through the normal delivery path.
			RawMessage newMessage = RawMessage.CreatePubMessage(traceTopic, newPayload);

			((ICommMgrInternal)cm).DeliverMessage(newMessage);
		}

		/// <summary>
		/// Reports the manager's counters and this handler's own counter, which DeliverMessage
		/// increments for each message it receives.
		/// </summary>
		private void CountersService(ServiceParameters serviceParameters) {
			ArgMap res = new ArgMap();
			res["CommMgr"] = cm._messageCounter.ToArgMap();
			res["LocalHandler"] = _messageCounter.ToArgMap();
			serviceParameters.ResponseCallback(res, null);
		}

		/// <summary>
		/// Points relayed log output at the retHost node and sets its level. The logger callback is
		/// created once and then reused, so a later request only changes the target host and the
		/// level.
		/// </summary>
		private void LogRelayService(ServiceParameters serviceParameters) {
			string host = (string)serviceParameters.Payload["retHost"];
			string levelName = (string)serviceParameters.Payload["level"];

			cbHost = host;
			if (cbLogObj == null) {
				cbLogObj = new LoggerCallback(LogCbFunc);
			}
			cbLogObj.SetLevel(LogLevel.GetLevel(levelName));
			serviceParameters.ResponseCallback(new ArgMap(), null);
		}


		/// <summary>
		/// Like the echo service but with an empty request, and it also reports the entry
		/// assembly's version.
		/// </summary>
		protected void HostInfoService(ServiceParameters parameters) {
			log.Trace("HostInfoService");

			ArgMap nArg = new ArgMap();

			// Adding host and program name (host from .NET and program name from Assembly)	
			string host = Dns.GetHostName();
			nArg["echoHostDns"] = host;

			Assembly assem = Assembly.GetEntryAssembly();
			if (assem != null) {
				nArg["echoProg"] = assem.ManifestModule.Name;
				nArg["appRev"] = assem.GetName().Version.ToString();
			}

			parameters.ResponseCallback(nArg, null);
		}


		/// <summary>
		/// Sends each log event to the node saved by LogRelayService, under a path built from the
		/// level name.
		/// </summary>
		private void LogCbFunc(object sender, LogMessageEventArgs e) {
			ArgMap newPayload = new ArgMap();
			newPayload["hostId"] = e.HostName;
			newPayload["loggerName"] = e.LoggerName;
			newPayload["levelName"] = e.LogLevel.Name;
			newPayload["message"] = e.Message;
			// round up DateTime to nearest millisecond
			newPayload["logTime"] = e.Time.Ticks / TimeSpan.FromMilliseconds(1).Ticks;

			RawMessage newMessage = RawMessage.CreateClientMessage(cbHost,
				"/m/log/" + e.LogLevel.Name, null, newPayload, null);

			((ICommMgrInternal)cm).DeliverMessage(newMessage);
		}

		private void ListTableService(ServiceParameters serviceParameters) {
			ArgMap res = ListTableService();
			serviceParameters.ResponseCallback(res, null);
		}

		private static ArgMap DebugListProcessInfo() {
			ArgMap pgInfo = new ArgMap();
			System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
			pgInfo["ProcessId"] = currentProcess.Id;
			pgInfo["ProcessName"] = currentProcess.ProcessName;
			return pgInfo;
		}

		private static ArgMap DebugListThreads() {
			return new ArgMap {
				["NumManagedThreads"] = MThreadPool.ThreadCount,
				["NumProcessThreads"] = System.Diagnostics.Process.GetCurrentProcess().Threads.Count
			};
		}

		/// <summary>
		/// Collects the manager's tables, this handler's tables, the assembly version and process
		/// details into one map for the ListTables debug operation.
		/// </summary>
		internal ArgMap ListTableService() {
			ArgMap result = new ArgMap();
			result["cmHost"] = "";
			result["cmId"] = cm.LocalNodeId;
			result["commMgr"] = cm.DebugListTables();
			result["localMgr"] = DebugListTables();
			result["CommMgrRev"] = Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
			try {
				result["metadata|threadCounts"] = DebugListThreads();
			} catch (Exception) {
				// thread count feature isn't available on every platform
			}
			result["metadata|processInfo"] = DebugListProcessInfo();
			return result;
		}

		/// <summary>
		/// Lists every service name the directory agent knows; class and method appear only for
		/// names that have a local entry with a handler. Each subscriber delegate is listed
		/// separately by expanding the multicast invocation lists, with local ones prefixed "Local:
		/// ".
		/// </summary>
		internal ArgMap DebugListTables() {
			ArgMap jList = new ArgMap();
			ArgList jSubs = new ArgList();

			ArgList jServices = new ArgList();
			DirectoryAgent.ServiceEntry serviceEntry;

			foreach (string svcName in DirAgent.AllHostsMap.Keys) {
				serviceEntry = DirAgent.GetLocalServiceEntry(svcName);
				ArgMap jService = new ArgMap();
				jService["svcName"] = svcName;
				if (serviceEntry != null && serviceEntry.ServiceHandler != null) {
					Delegate sh = serviceEntry.ServiceHandler;
					if (sh.Target != null) {
						jService["class"] = sh.Target.GetType().Name;
					}
					jService["method"] = sh.Method.Name;
				}
				jServices.Add(jService);
			}

			lock (dictLock) {
				foreach (string svcName in subscribers.Keys) {
					Delegate[] calls = subscribers[svcName].GetInvocationList();
					foreach (Delegate dege in calls) {
						ArgMap jSub = new ArgMap();
						jSub["svcName"] = svcName;
						if (dege.Target != null) {
							jSub["class"] = dege.Target.GetType().Name;
						}
						jSub["method"] = dege.Method.Name;
						jSubs.Add(jSub);
					}
				}
				foreach (string svcName in localSubscribers.Keys) {
					Delegate[] calls = localSubscribers[svcName].GetInvocationList();
					foreach (Delegate dege in calls) {
						ArgMap jSub = new ArgMap();
						jSub["svcName"] = "Local: " + svcName;
						if (dege != null && dege.Target != null) {
							jSub["class"] = dege.Target.GetType().Name;
						}
						jSub["method"] = dege.Method.Name;
						jSubs.Add(jSub);
					}
				}
			}
			jList["subscribers"] = jSubs;
			jList["services"] = jServices;

			return jList;
		}

		/// <summary>
		/// Entry point the manager calls for every message addressed to this node. Published and
		/// manager-to-manager messages go to topic subscribers, responses go to ResponseService,
		/// and anything else is treated as a service call.
		/// </summary>
		protected void DeliverMessage(RawMessage message) {
			_messageCounter.IncrementCount(message);
			if (message.MessageType == MessageType.PublishSubscribe ||
				message.MessageType == MessageType.ManagerToManager) {
				SubscriberCallback callback = null;
				lock (dictLock) {
					if (subscribers.ContainsKey(message.FullPath)) {
						callback = subscribers[message.FullPath];
					}
				}

				// A topic with no subscriber drops the message silently, with no error back to any
				// sender.
				if (callback == null) {
					return;
				}

				// Each delegate is called on its own so one throwing subscriber is logged and does
				// not stop the rest.
				Delegate[] invList = callback.GetInvocationList();

				for (int i = 0; i < invList.Length; i++) {
					try {
						((SubscriberCallback)invList[i])(message.Topic, message.Payload);
					} catch (Exception e) {
						log.Info("Exception calling subscriber of '" + message.FullPath + "': ", e);
					}
				}
				return;
			}

			MessageException failure = null;
			// Responses are addressed to "/i/<resp>/key" by Call, so a service name of "<resp>"
			// marks a reply to one of this node's outstanding calls.
			if ("<resp>".Equals(message.ServiceName)) {
				ResponseService(message);
				return;
			}
			// The handler's type decides how it responds: a ServiceCalledCallback returns the
			// payload to send back, a ServiceNoWaitCallback answers later through
			// ServiceParameters, and a ServiceRelayFunc gets the raw message.
			DirectoryAgent.ServiceEntry serviceEntry = DirAgent.GetLocalServiceEntry(message.ServiceName);
			if (serviceEntry != null) {
				Delegate callback;
				try {
					callback = serviceEntry.ServiceHandler;

					// Don't acquire lock to store callback reference
					// This way a service registration/unregistration close to the time we invoke could fail

					if (callback is ServiceCalledCallback) {
						ArgMap resultPayload = ((ServiceCalledCallback)callback)(
							message.ServicePath, message.OperationId, message.Payload);
						if (message.From != null) {
							RawMessage response =
								RawMessage.CreateResponse(message.From, resultPayload, null);

							((ICommMgrInternal)cm).DeliverMessage(response);
						}
					} else if (callback is ServiceNoWaitCallback) {
						((ServiceNoWaitCallback)callback)(new ServiceParameters(message, cm));
					} else if (callback is ServiceRelayFunc) {
						((ServiceRelayFunc)callback)(message);
					} else if (callback == null) {
						/*
						 * Yes, while a service may announce that it resides
						 * at a given host, and thus hashing will cause
						 * delivery to be made to the proper host, there is nothing
						 * that prevents a given host from having multiple services,
						 * where ServiceNode registers the common service directory and
						 * other individual services. Thus after delivering services that
						 * have explicit service instance, but no handler, we need
						 * change from ServiceNode to the specific host for the service reg.
						 */
						cm.DeliverMessageTo(message, serviceEntry.RegInfo.GetString("hostId"));
					} else {
						// An unknown handler type is turned into a failure that goes back to the
						// caller instead of an exception.
						failure = new MessageException("Internal Error: Invalid service handling delegate - " +
							callback.GetType().FullName, MessageErrorCode.ServiceHandlerException);
					}
				} catch (Exception e) {
					failure = new MessageException("Exception processing service " + message.ServiceName +
						": " + e.ToString(), MessageErrorCode.ServiceHandlerException); ;
				}
			} else {
				// With no local entry the caller gets an error naming this node; without a From
				// address it is dropped.
				failure = new MessageException("No registered service '" + message.ServiceName + "' at node " +
					cm.LocalNodeId, MessageErrorCode.ServiceHandlerException);
			}

			// If there was a failure calling the service, but service handler didn't sent it back to the caller,
			// then the message.Destination will not be null and we should send the error back to the caller.
			if (failure != null && message.From != null) {
				if (log.IsTraceEnabled) {
					log.Trace("Exception calling service  '" + message.ServiceName + "': " + failure.Message);
				}
				RawMessage response = RawMessage.CreateResponse(message.From, null, failure);
				((ICommMgrInternal)cm).DeliverMessage(response);
			}
		}

		/// <summary>
		/// Delivers synchronously on the calling thread to local subscribers only; nothing goes to
		/// the manager or to other nodes. Each subscriber receives the topic's service path rather
		/// than the full topic.
		/// </summary>
		internal void PublishLocal(string topic, ArgMap payload) {
			if (string.IsNullOrEmpty(topic)) {
				throw new ArgumentException("Invalid topic (null) passed to publish");
			}

			string publishTopic = CommunicationUtilities.FixTopic(topic);
			SubscriberCallback subscriber = null;
			lock (dictLock) {
				if (localSubscribers.ContainsKey(publishTopic)) {
					subscriber = localSubscribers[publishTopic];
				}
			}

			// No need to deliver the message if no one is subscribed
			if (subscriber == null) {
				return;
			}

			// The payload holds an extra reference and a raised read-only count while subscribers
			// run, and both are undone once every subscriber has returned.
			if (payload != null) {
				payload.AddReference();
				payload.IncrementReadOnly();
			}

			Delegate[] invList = subscriber.GetInvocationList();
			Destination pathWithoutHost = new Destination(publishTopic);
			string serviceFullPath = pathWithoutHost.ServicePath;

			for (int i = 0; i < invList.Length; i++) {
				try {
					((SubscriberCallback)invList[i])(serviceFullPath, payload);
				} catch (Exception e) {
					log.Info("Exception calling local subscriber of '" + publishTopic + "': ", e);
				}
			}

			if (payload != null) {
				payload.ReleaseReference();
				payload.DecrementReadOnly();
			}
		}

		/// <summary>
		/// Unlike PublishLocal, the message goes through the manager and so reaches subscribers
		/// registered by AddSubscriber on any node.
		/// </summary>
		internal void Publish(string topic, ArgMap payload) {
			if (string.IsNullOrEmpty(topic)) {
				throw new ArgumentException("Invalid topic (null) passed to publish");
			}

			RawMessage message = RawMessage.CreatePubMessage(topic, payload);

			((ICommMgrInternal)cm).DeliverMessage(message);
		}

		/// <summary>
		/// Turns the callback-based Call into a blocking call. Both local callbacks write into
		/// resAA and signal the wait handle, so the wait ends on a response, an error, a timeout
		/// from the timer, a disconnect or disposal. An error is thrown as a MessageException, and
		/// a success returns the payload.
		/// </summary>
		internal ArgMap CallWait(string host, string servicePath, string opId,
			ArgMap payload, long timeoutMilliseconds) {
			cm.CheckIfCalledFromHandler();
			using EventWaitHandle waitEVM = new EventWaitHandle(false, EventResetMode.ManualReset);
			ArgMap resAA = new ArgMap();
			void callLocalCallback(ArgMap res) {
				CallWaitCb(waitEVM, resAA, res);
			}

			void callErrorCallback(MessageException res) {
				CallWaitErrCb(waitEVM, resAA, res);
			}
			CallSuccessCallback callback = callLocalCallback;
			CallMessageErrorCallback errorCallBack = callErrorCallback;


			// You can call a response handling in some way but if you call and wait, you
			// will never receive response because you are waiting in this same thread.
			// We could detect if current thread is the thread processing commMgr input
			// and act accordingly
			Call(host, servicePath, opId, payload, callback,
				errorCallBack, timeoutMilliseconds);
			// Waits without its own limit; the timeout is enforced by the 500 ms timer through the
			// error callback.
			waitEVM.WaitOne();
			if (resAA.ContainsKey("errMsg")) {
				throw (MessageException)resAA["errMsg"];
			} else {
				return (ArgMap)resAA["res"];
			}
		}

		private void CallWaitCb(EventWaitHandle evm, ArgMap resAA, ArgMap res) {
			log.Trace("CallWaitCb");
			resAA["res"] = res;
			// The extra reference keeps the response payload valid after the callback returns and
			// CallWait hands it to its caller.
			res.AddReference();
			evm.Set();
		}

		private void CallWaitErrCb(EventWaitHandle evm, ArgMap resAA, MessageException errMessage) {
			log.Trace("CallWaitErrCb");
			resAA["errMsg"] = errMessage;
			evm.Set();
		}

		/// <summary>
		/// Sends a service call and, when a callback is given, records it under a fresh response
		/// key so ResponseService, the timer or a disconnect can complete it. With neither callback
		/// the message is sent with no reply address and nothing is tracked.
		/// </summary>
		internal void Call(string host, string servicePath, string opId, ArgMap payload,
			CallSuccessCallback callCallback, Object errorCallback, long timeoutMilliseconds) {

			long time = CommunicationUtilities.GetRelativeTimeMilliseconds();

			if (timeoutMilliseconds <= 0) {
				// default callback timeout
				timeoutMilliseconds = 30000; // 30 seconds.
			}

			// A call addressed to the service node is resolved through the directory to the node
			// hosting the service; this may block for up to the timeout, and an unresolved service
			// throws InvalidOperationException.
			if (cm.ServiceNode.Equals(host)) {
				// we need to determine the host from the ServicePath
				// need to use service alias, and we have the info
				ArgMap svcRegInfo = DirAgent.ResolveServiceAlias(servicePath, timeoutMilliseconds);
				string serviceHostId = null;
				if (svcRegInfo != null) {
					serviceHostId = svcRegInfo.GetString("hostId");
				}
				if (serviceHostId == null) {
					throw new InvalidOperationException("No registered service '" +
						servicePath + "' at node " + cm.LocalNodeId);
				}
				host = serviceHostId;
			}

			// Send no callback no response                                                       
			if (callCallback == null && errorCallback == null) {
				RawMessage noResponseMessage = RawMessage.CreateClientMessage(host, servicePath, opId, payload, null);

				((ICommMgrInternal)cm).DeliverMessage(noResponseMessage);
				return;
			}

			string replyTopicSuffix = CreateUniqueResponseKey();
			string responseDest = "/i/<resp>/" + replyTopicSuffix;

			RawMessage message = RawMessage.CreateClientMessage(host, servicePath, opId,
				payload, responseDest);
			// Get message destination so even when service node is used, we know
			// whats the actual destination node name
			string destNode = message.DestinationNode;

			// These two checks relate to the usage of RemoteNodeId.
			// It should be only used when is not null, and not pointing in current host so we don't loop
			if (cm.RemoteNodeId != null && cm.RemoteNodeId.Equals(destNode)) {
				// If we're callling the remote node by name, but also one
				// by host, we should only monitor RemoteNode.
				destNode = cm.RemoteNode;
			}

			if (cm.ServiceNode.Equals(destNode)) {
				// if call by service, we should only monitor RemoteNode
				destNode = cm.RemoteNode;
			}

			CallInfo ci = new CallInfo(replyTopicSuffix, destNode) {
				ResponseCb = callCallback,
				ErrorCb = errorCallback
			};

			// Example: a requested 30,000 ms timeout with 200 ms spent resolving the alias leaves
			// 29,800 ms, counted from the later TimeoutStart, so the deadline stays 30,000 ms
			// after Call began.
			long timeSpentSoFar = CommunicationUtilities.GetRelativeTimeMilliseconds() - time;
			ci.TimeoutMilliseconds = timeoutMilliseconds - timeSpentSoFar;

			// The entry is recorded before the message is sent, so a fast response always finds
			// its key.
			lock (dictLock) {
				resp2CallInfo[replyTopicSuffix] = ci;
				if (destNode != null) {
					List<CallInfo> destinationSet;
					if (!destHost2CallInfo.ContainsKey(destNode)) {
						destinationSet = new List<CallInfo>();
						destHost2CallInfo[destNode] = destinationSet;
					} else {
						destinationSet = destHost2CallInfo[destNode];
					}
					destinationSet.Add(ci);
				}
			}

			((ICommMgrInternal)cm).DeliverMessage(message);
		}

		/// <summary>
		/// Only the first subscriber on a topic registers the topic with the manager; later ones
		/// are chained onto the existing delegate. Registration happens outside the lock.
		/// </summary>
		internal void AddSubscriber(string topic, SubscriberCallback subscriberCallback) {
			if (string.IsNullOrEmpty(topic)) {
				throw new ArgumentException("Topic cannot be null or empty", "topic");
			}

			bool makeSubscribe = false;

			topic = CommunicationUtilities.FixTopic(topic);
			lock (dictLock) {
				if (subscribers.ContainsKey(topic)) {
					subscribers[topic] += subscriberCallback;
				} else {
					subscribers[topic] = subscriberCallback;
					makeSubscribe = true;
				}
			}

			// Different subscribers on same service will also receive the message
			// so the service path is irrelevant on the reception
			if (makeSubscribe) {
				((ICommMgrInternal)cm).AddTopicHandler(topic, cm.LocalNodeId, DeliverMessage);
			}
		}

		/// <summary>
		/// Local subscribers need no manager registration because PublishLocal reads this table
		/// directly.
		/// </summary>
		internal void AddLocalSubscriber(string topic, SubscriberCallback subscriberCallback) {
			if (string.IsNullOrEmpty(topic)) {
				throw new ArgumentException("Topic cannot be null or empty", "topic");
			}

			// no other multiplexing needed, for now
			topic = CommunicationUtilities.FixTopic(topic);
			lock (dictLock) {
				if (localSubscribers.ContainsKey(topic)) {
					localSubscribers[topic] += subscriberCallback;
				} else {
					localSubscribers[topic] = subscriberCallback;
				}
			}
		}

		/// <summary>
		/// Names must be non-empty and free of '/' and '|', which are used in paths. A second
		/// registration under an existing name throws unless the existing entry's registration info
		/// has ignoreDuplicates set, in which case the existing handler is kept and the new one is
		/// not added.
		/// </summary>
		internal void AddService(string serviceName, Delegate callback, ArgMap serviceRegistrationInfo) {
			if (string.IsNullOrEmpty(serviceName)
				|| serviceName.Contains("/")
				|| serviceName.Contains("|")) {
				throw new ArgumentException("AddService: Invalid service name: " + serviceName);
			}

			DirectoryAgent.ServiceEntry serviceEntry = DirAgent.GetLocalServiceEntry(serviceName);
			if (serviceEntry != null) {
				if (!serviceEntry.RegInfo.GetBool("ignoreDuplicates", false)) {
					throw new ArgumentException("Attempt to register duplicate service: " + serviceName);
				}
			} else {
				DirAgent.AddLocalService(serviceName, serviceRegistrationInfo, callback);
			}
		}

		/// <summary>
		/// The topic is unregistered from the manager only when the last delegate is removed;
		/// removing a delegate that was never added leaves the table as it was.
		/// </summary>
		internal void RemoveSubscriber(string topic, SubscriberCallback subscriberCallback) {
			bool makeUnsubscribe = false;
			topic = CommunicationUtilities.FixTopic(topic);

			lock (dictLock) {
				if (subscribers.ContainsKey(topic)) {
					SubscriberCallback callback = subscribers[topic];
					// Removal works on a local copy of the multicast delegate; the result is
					// stored back only while delegates remain.
					callback -= subscriberCallback;

					// if we have code that may make an AddSubscriber followed by a
					// RemoveSubscriber before has migrated, we need to make sure we register as
					// subscriber when needed; remove message from wire about subscription
					// won't hurt other tasks.
					if (callback != null) {
						subscribers[topic] = callback;
						return;
					}
					subscribers.Remove(topic);
					makeUnsubscribe = true;
				}
			}

			// Delete needs single subscribe because the CM is going to send only one message back
			if (makeUnsubscribe) {
				((ICommMgrInternal)cm).RemoveTopicHandler(topic, cm.LocalNodeId, DeliverMessage);
			}
		}

		/// <summary>
		/// Same removal rule as RemoveSubscriber, but with no manager registration to undo.
		/// </summary>
		internal void RemoveLocalSubscriber(string topic, SubscriberCallback subscriberCallback) {
			topic = CommunicationUtilities.FixTopic(topic);
			lock (dictLock) {
				if (localSubscribers.ContainsKey(topic)) {
					SubscriberCallback callback = localSubscribers[topic];
					callback -= subscriberCallback;
					if (callback != null) {
						localSubscribers[topic] = callback;
					} else {
						localSubscribers.Remove(topic);
					}
				}
			}
		}

		/// <summary>
		/// Removal is by service name and local node id only.
		/// </summary>
		internal void RemoveService(string serviceName, Delegate callback) {
			DirAgent.RemoveLocalService(serviceName, cm.LocalNodeId);
		}



		/// <summary>
		/// Starting from the clock and the thread id keeps keys from different handler lifetimes
		/// apart: at 5 ms on thread 3 the first key is 5,300,000, then 5,300,001, and so on.
		/// </summary>
		private long _uniqueTopicCounter =
			CommunicationUtilities.GetRelativeTimeMilliseconds() * 1000000L + Thread.CurrentThread.ManagedThreadId * 100000L;
		private object _uniqueTopicLock = new object();

		internal string CreateUniqueResponseKey() {
			string uniqueDestination;
			lock (_uniqueTopicLock) {
				uniqueDestination = (_uniqueTopicCounter++).ToString(CultureInfo.InvariantCulture);
			}

			return uniqueDestination;
		}

		/// <summary>
		/// Expects a service path of "&lt;resp&gt;/key"; anything else is logged and dropped.
		/// Callbacks are taken and the entry removed under the lock, then invoked outside it. An
		/// unknown key, such as one already timed out, leaves both callbacks null, so an error is
		/// only logged and a success is ignored.
		/// </summary>
		internal void ResponseService(RawMessage message) {
			string[] parts = message.ServicePath.Split('/');
			if (parts.Length != 2 || !"<resp>".Equals(parts[0])) {
				log.Warn("Invalid response received in LocalHandler.ResponseService, ServicePath=" +
					message.ServicePath);
				return;
			}
			string key = parts[1];
			MessageException failure = message.Error;
			bool isError = failure != null;

			CallSuccessCallback normalCallBack = null;
			object errorCallback = null;

			lock (dictLock) {
				CallInfo ci = null;
				if (resp2CallInfo.ContainsKey(key)) {
					ci = resp2CallInfo[key];
				}
				if (ci != null) {
					normalCallBack = ci.ResponseCb;
					errorCallback = ci.ErrorCb;
					ci.Close();
					RemoveResponse(ci);
				} else {
					log.Debug("Can't find response key " + key + " in thread " + Thread.CurrentThread.Name);
				}
			}

			if (!isError) {
				try {
					if (normalCallBack != null) {
						// The payload is made writable and marked released before being handed to
						// the callback.
						message.Payload.DecrementReadOnly();
						message.PayloadReleased = true;
						normalCallBack(message.Payload);
					}
				} catch (Exception e) {
					log.Error("Exception in Call's normal callback", e);
					// An exception from the success callback is turned into a failure and passed
					// to the error callback of the same call.
					isError = true;
					failure = new MessageException("Exception in Call's normal callback: " + e.Message, MessageErrorCode.ServiceHandlerException);
				}
			}
			if (isError) {
				try {
					CallErrorCb(errorCallback, failure);
				} catch (Exception e) {
					log.Error("Exception in Call's error callback", e);
				}
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag, set under a lock, makes a second Dispose return at once.
		/// Registrations with the manager are removed before the tables are cleared, so no new
		/// message or disconnect should reach the emptied tables.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			lock (this) {
				if (disposed)
					return;

				disposed = true;
			}

			if (disposing) {
				// Dispose of managed resources.
				cm.RemoveService("<echo>", new ServiceNoWaitCallback(EchoCb));
				cm.RemoveService("<debug>", new ServiceNoWaitCallback(DebugService));

				((ICommMgrInternal)cm).RemoveHostHandler("", cm.LocalNodeId, DeliverMessage);
				((ICommMgrInternal)cm).RemoveHostMap(cm.LocalNodeId);
				((ICommMgrInternal)cm).RemoveHostMap(string.Empty);
				((ICommMgrInternal)cm).RemoveHostMap(cm.ServiceNode);

				cm.RemoveNodeDisconnectHandler(null, HostDisconnectHandler);

				// The tables are cleared under the lock the timeout timer takes, and calls still
				// waiting get an error, as on a host disconnect, instead of waiting forever.
				List<CallInfo> pending;
				lock (dictLock) {
					subscribers.Clear();
					localSubscribers.Clear();
					pending = new List<CallInfo>(resp2CallInfo.Values);
					resp2CallInfo.Clear();
					destHost2CallInfo.Clear();
				}
				foreach (CallInfo ci in pending) {
					// Error callbacks run after the lock is released, as in the timeout and
					// disconnect paths.
					CallErrorCb(ci.ErrorCb, "Closed while waiting for response", MessageErrorCode.Disconnected);
					ci.Close();
				}

				CommDir.Destroy();

				DirAgent.Close();

				if (mMgrConnectedEWH != null) {
					mMgrConnectedEWH.Close();
					mMgrConnectedEWH = null;
				}
				// The timer is disposed last; a tick already running finds the call tables empty.
				if (timeoutTimer != null) {
					timeoutTimer.Dispose();
					timeoutTimer = null;
				}

			}
		}
	}
}
