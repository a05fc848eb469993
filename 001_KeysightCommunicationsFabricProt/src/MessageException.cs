/*
 * Defines two serializable exceptions that carry a code along with the message. MessageException
 * takes a MessageErrorCode from its caller. CommunicationIOException holds a DisconnectError, and
 * its constructor is internal, so only this assembly creates it. In each type, the serialization
 * constructor reads the code back under the same key that GetObjectData writes, so the code
 * survives a round trip.
 */
using System;
using System.Runtime.Serialization;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Exception object to allow client to specify a return error code
    /// along with an error message.
    /// </summary>
    [Serializable]
    public class MessageException : Exception
    {
        /// <summary>
        /// Get the error code value. See {@link MessageErrorCode}
        /// </summary>
        public MessageErrorCode MessageErrorCode { get; private set; }

        /// <summary>
        /// Create instance of MessageException
        /// </summary>
        /// <param name="message">The error message</param>
        /// <param name="messageErrorCode">MessageException.MessageErrorCode</param>
        public MessageException(string message, MessageErrorCode messageErrorCode) : base(message)
        {
            MessageErrorCode = messageErrorCode;
        }

        #region NET35

        protected MessageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData, or deserialization fails to
            // find the value.
            MessageErrorCode = (MessageErrorCode)info.GetValue("MessageErrorCode", typeof(MessageErrorCode));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            // Stores the code first, then lets the base class add the message and other Exception
            // fields.
            info.AddValue("MessageErrorCode", MessageErrorCode);
            base.GetObjectData(info, context);
        }

        #endregion NET35
    }

    [Serializable]
    public class CommunicationIOException : Exception
    {
        internal CommunicationIOException(DisconnectError code, string message)
            : base(message)
        {
            ErrorCode = code;
        }

        #region NET35

        protected CommunicationIOException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Restores the disconnect code under the ErrorCode key written by GetObjectData below.
            ErrorCode = (DisconnectError)info.GetValue("ErrorCode", typeof(DisconnectError));
        }

        public DisconnectError ErrorCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue("ErrorCode", ErrorCode);
            base.GetObjectData(info, context);
        }

        #endregion NET35
    }
}
