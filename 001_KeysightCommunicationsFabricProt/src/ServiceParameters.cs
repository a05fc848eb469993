using System;
using System.Threading;


namespace Keysight.CommunicationsFabric.Protocol {
    /// <summary>
    /// DTO object containing info handling a service or invoke message.
    /// </summary>
    public class ServiceParameters {
        private readonly RawMessage _message;
        private int hasSentResponse = 0;
        private readonly ICommunicationManager cm;

        internal bool HasMessage {
            get {
                return (_message != null);
            }
        }

        /// <summary>
        /// Get ServiceName
        /// </summary>
        /// <returns>the serviceName attached to the result.</returns>
        public string ServiceName {
            get {
                return _message.ServiceName;
            }
        }

        /// <summary>
        /// Get OperationId
        /// </summary>
        /// <returns>the operationId attached to the result.</returns>
        public string OperationId {
            get {
                return _message.OperationId;
            }
        }


        /// <summary>
        /// Return the received InvokeData structure in use for the service invocation.
        /// </summary>
        public ArgMap Payload {
            get {
                return _message.Payload;
            }
        }

        /// <summary>
        /// Get the sending node of the message
        /// </summary>
        public string FromNode {
            get {
                if (_message.From != null) {
                    // Only the node part of the sender's destination is exposed. Callers that need
                    // the full From address have to work from the message itself.
                    return new Destination(_message.From).DestinationNode;
                }
                return null;
            }
        }

        /// <summary>
        /// The message may be null; HasMessage reports that case. ServiceName, OperationId and
        /// Payload do not check for it.
        /// </summary>
        internal ServiceParameters(RawMessage message, ICommunicationManager cm) {
            _message = message;
            this.cm = cm;
        }

        /// <summary>
        /// Send a message to the response handler of a corresponding invoke.
        /// 
        /// <para>
        /// This should only be called once
        /// </para>
        /// </summary>
        /// <param name="response">blob to return</param>
        public void ResponseCallback(ArgMap response) {
            DoResponse(response, null);
        }

        /// <summary>
        /// Send a message to the response handler of a corresponding invoke.
        /// 
        /// <para>
        /// This should only be called once
        /// </para>
        /// </summary>
        /// <param name="response">blob to return</param>
        /// <param name="errorMessage">exception details</param>
        public void ResponseCallback(ArgMap response, string errorMessage) {
            MessageException me = null;
            // A null errorMessage makes this a plain success response, the same as the
            // single-argument overload.
            if (errorMessage != null) {
                me = new MessageException(errorMessage, MessageErrorCode.ServiceHandlerException);
            }
            DoResponse(response, me);
        }

        /// <summary>
        /// Send a message to the response handler of a corresponding invoke, with a structured
        /// error code.
        /// </summary>
        /// <param name="messageException">the message exception to propogate to the messageError handler</param>
        public void ResponseError(MessageException messageException) {
            DoResponse(null, messageException);
        }

        /// <summary>
        /// Send the response based on the Response parameter
        /// </summary>
        /// <param name="response">The NVPBlob to send, if its not null</param>
        /// <param name="err">The error to send, if its not null</param>
        private void DoResponse(ArgMap response, MessageException err) {
            // Only the first call gets past this check, even when several threads race, because
            // Interlocked.Increment hands each caller a distinct count. A second call throws even
            // if the first one sent nothing because From was null.
            if (Interlocked.Increment(ref hasSentResponse) > 1) {
                throw new InvalidOperationException("Attempt to send > 1 responses in ServiceParameters.ResponseCallback");
            }

            // With no sender there is no one to reply to, so the response is dropped without
            // error. The single-response slot is still used up.
            if (_message.From != null) {
                RawMessage responseMessage = RawMessage.CreateResponse(_message.From, response, err);
                ((ICommMgrInternal) cm).DeliverMessage(responseMessage);
            }
        }
    }
}
