using System;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Registers a named service with a communication manager and runs each incoming request on its
    /// own worker, off the communication manager's callback thread.
    /// </summary>
    public sealed class MService
    {
        ICommMgrInternal cm;
        private Logger log = LogManager.GetLogger("MService");

        private readonly TaskWorker _serviceWorker = new TaskWorker("mService");

        #region Constructors
        public MService(string serviceName, ArgMap startParameters)
            : this(serviceName, startParameters, null)
        {
        }

        public MService(string serviceName, ArgMap startParameters, ICommunicationManager communicationManager)
        {
            // The name of the calling assembly is used for the generated service name and for the
            // fixed id of a private communication manager.
            string appName = Assembly.GetCallingAssembly().GetName().Name;
            this.BlockId = Guid.NewGuid().ToString();
            this.RegistrationInfo = new ArgMap();
            this.StartParameters = startParameters;
            if (this.StartParameters == null)
                this.StartParameters = new ArgMap();
            // RegistrationInfo starts as a copy of the start parameters. Keys added by
            // StartServiceHandler are added on top of them.
            this.RegistrationInfo.Add(this.StartParameters);

            if (communicationManager != null)
                this.cm = (ICommMgrInternal)communicationManager;
            else
                this.cm = (ICommMgrInternal)CommunicationManager.Instance;

            string localHostName = Dns.GetHostName();
            //
            // Figure out (approximately) what to use for an ID on this serv process
            //
            if (appName == null)
                appName = Assembly.GetEntryAssembly().GetName().Name;

            // With no name given, a unique name is generated from the host, the application and a
            // new GUID.
            if (serviceName == null)
            {
                serviceName = "MService-" + localHostName + "-" + appName + "-" +
                    Guid.NewGuid().ToString();
            }

            this.ServiceName = serviceName;

            //
            // Set up a CM, either a private one based on some semi-unique string (specifically);
            // or an ID-less global one.
            //
            if (this.cm == null)
            {
                try
                {
                    string uniq = localHostName + appName + this.ServiceName;
                    this.cm = (ICommMgrInternal)CommunicationManager.CreateWithFixedId(uniq);
                }
                catch (Exception)
                {
                    this.cm = (ICommMgrInternal)CommunicationManager.Instance;
                }
            }
            this.log = LogManager.GetLogger("MService");
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The serviceName (without leading slashes) that this mService provides.
        /// The serviceName can only be set before the service has been started.
        /// </summary>
        public string ServiceName { get; set; }

        public string ServicePath
        {
            get { return Destination.GetFullServicePath(this.cm, this.ServiceName); }
        }

        /// <summary>
        /// The unique BlockId of this mService session.
        /// </summary>
        public string BlockId { get; private set; }

        /// <summary>
        /// Method arguments from CN
        /// </summary>
        internal ArgMap StartParameters { get; set; }

        /// <summary>
        /// The mService registrationInfo arguments.
        /// </summary>
        public ArgMap RegistrationInfo { get; private set; }

        /// <summary>
        /// Service type in which this instance is compatible
        /// </summary>
        private string serviceType;
        public string ServiceType
        {
            get { return serviceType; }
        }
        #endregion

        #region Exposed API operations

        /// <summary>
        /// Start this mService.
        /// </summary>
        public void Start()
        {
            // A "name" start parameter overrides the constructor name. It must be set before
            // registration, because StopServiceHandler removes the service by the current name.
            string svcName = (string)this.StartParameters["name"];
            if (svcName != null)
                this.ServiceName = svcName;

            this.StartServiceHandler();
        }

        /// <summary>
        /// Close this mService.
        /// </summary>
        public void Close()
        {
            this.StopServiceHandler();
        }
        #endregion

        public Action<ServiceParameters> ServiceCalledCallback { get; set; }

        /// <summary>
        /// Notify the handler when an event is fired.
        /// </summary>
        /// <param name="serviceParameters"></param>
        private void FireServiceEvent(ServiceParameters serviceParameters)
        {
            Action<ServiceParameters> serviceCallback = this.ServiceCalledCallback;
            if (serviceCallback == null)
            {
                throw new MissingMethodException("No service handler for service: " + serviceParameters.ServiceName);
            }

            serviceCallback(serviceParameters);
        }

        private void StartServiceHandler()
        {
            if (!this.RegistrationInfo.ContainsKey("svcType"))
            {
                // ServiceType is never assigned in this class, so an svcType from the caller's
                // start parameters takes precedence over it.
                this.RegistrationInfo["svcType"] = this.ServiceType;
            }
            this.RegistrationInfo["id"] = this.BlockId;

            cm.AddService(this.ServiceName, ServiceEntry, this.RegistrationInfo);
        }

        private void StopServiceHandler()
        {
            if (this.cm != null)
            {
                this.cm.RemoveService(this.ServiceName, ServiceEntry);
            }
        }

        private void ServiceEntry(ServiceParameters parameters)
        {
            if (log.IsTraceEnabled)
                log.Trace("Queueing cmd: " + parameters.OperationId);

            //
            // Move the service processing to a different thread because we need to
            // ensure timely exit from the communication manager callback thread.
            //
            // Payload optimization and refcount increment occurs before queueing to
            // avoid race condition where the work finishes and the service is closed
            // before queueing has been done, or before the refcount has been incremented.
            //
            parameters.Payload?.AddReference();
            parameters.Payload?.IncrementReadOnly();
            _serviceWorker.AddWork(() => { ServiceHandler(parameters); });
        }

        private void ServiceHandler(ServiceParameters serviceParameters)
        {
            try
            {
                //
                // Return if the incoming message was not service related based on the parameters data.
                //
                if (serviceParameters.HasMessage == false) return;

                log.Trace("Processing cmd: " + serviceParameters.OperationId);
                switch (serviceParameters.OperationId)
                {
                    // "<echo>" is answered by the service itself, with a copy of the payload,
                    // without calling the user callback.
                    case "<echo>":
                        serviceParameters.ResponseCallback(new ArgMap(serviceParameters.Payload), null);
                        break;

                    default:

                        FireServiceEvent(serviceParameters);
                        break;
                }

                return;
            }
            catch (Exception x)
            {
                string eMsg = "Exception in " + serviceParameters.ServiceName + "(" + serviceParameters.OperationId + "):" + x.Message;
                log.Error(eMsg);
                // A callback that throws, or a missing callback, produces an error response rather
                // than no reply.
                serviceParameters.ResponseCallback(null, eMsg);
            }
            finally
            {
                //
                // Done with access to payload, so release it from critical use
                //
                serviceParameters.Payload?.ReleaseReference();
                serviceParameters.Payload?.DecrementReadOnly();
            }
        }
    }
}
