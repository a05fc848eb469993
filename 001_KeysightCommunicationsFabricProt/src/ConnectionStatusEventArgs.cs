using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// A change of connection status, with the error that caused it, if any.
    /// </summary>
    public class ConnectionStatusEventArgs : EventArgs
    {
        public ConnectionStatusEventArgs(ConnectionStatus status, DisconnectError errorCode = DisconnectError.None, string errorMessage = null)
        {
            Status = status;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public ConnectionStatus Status { get; private set; }
        public DisconnectError ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
