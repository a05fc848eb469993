using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Keysight.CommunicationsFabric.Protocol {
  /// <summary>
  /// Connection state change
  /// </summary>
    public enum ConnectionStatus {
        /// <summary>
        /// RemoteConnection reports Connecting, then Connected, Disconnected and Closed. NotConnected
        /// (1) is the state of a device that is not connected.
        /// </summary>
        Unknown = 0,
        NotConnected = 1,
        Connecting = 2,
        Connected = 3,
        Disconnected = 4,
        Closed = 5
    }

    public enum DownloadError {
        None,
        CannotConnect,
        FailedLogOn
    }

    /// <summary>
    /// Callback signifies success from an API async call.
    /// </summary>
    /// <param name="result">What result the caller returned as an ArgMap for success</param>
    public delegate void CallSuccessCallback(ArgMap result);

    /// <summary>
    /// Callback signifies failure from an API async call.
    /// </summary>
    /// <param name="errorMessage">A generic "error message"</param>
    public delegate void CallErrorCallback(string errorMessage);

    /// <summary>
    /// Callback signifies failure from an API async call.
    /// </summary>
    /// <param name="error">A ErrorCodeMessage describing the error</param>
    public delegate void CallMessageErrorCallback(MessageException error);

    /// <summary>
    /// causedBy names the requester. RemoteListMgr ignores events whose causedBy equals its own
    /// name, so its own changes do not echo back.
    /// </summary>
    public delegate void DestinationChangedCallback(string nodeTopic, string causedBy);

    /// <summary>
    /// Account manager callback.
    /// </summary>
    /// <param name="user">the users, this will go away</param>
    /// <param name="authParameters">override?</param>
    /// <returns>The identity info as an ArgMap</returns>
    internal delegate ArgMap CommAuthGetUserDel(string user, ArgMap authParameters);

    /// <summary>
    /// Copies key values used in ArgList
    /// </summary>
    /// <param name="keyList">List of keys to copy</param>
    /// <param name="to">Where to copy keys</param>
    /// <param name="from">Where to copy keys from</param>
    /// <param name="key">In case of an array, the key to use</param>
    /// <param name="value">The value to use</param>
    /// <returns>Resulting argMap/array to use.</returns>
    public delegate object CopyArrayCallback(ReadOnlyCollection<object> keyList, object to, object from, object key, object value);

    /// <summary>
    /// Allocator for ArgList and copyList.  Called for non-primitive objects.
    /// </summary>
    /// <param name="key">Key used by method, such as FromBytes</param>
    /// <param name="objectType">C# type to create</param>
    /// <param name="objectSize">Size of object, in case of an array</param>
    /// <returns>the new object, or null</returns>
    public delegate object CreateObjectFunc(string key, Type objectType, int objectSize);

    /// <summary>
    /// Codes start at 4000 and are compared by value. RemoteConnection treats Closed, Error and
    /// AuthenticationFailed as terminal and reports Closed for them. All other codes report only
    /// Disconnected.
    /// </summary>
    public enum DisconnectError {
        /// <summary>
        /// None is the code carried by status events that are not errors, such as Connecting and
        /// Connected.
        /// </summary>
        None = 0,
        Closed = 4000,
        Error = 4001,
        UnableToConnect = 4002,
        AuthenticationFailed = 4003,
        JsonFailure = 4004,
        WrongMLink = 4005,
        NoConnection = 4006,
        Disconnected = 4007,
        NoNetworkConnection = 4008,
        AirplaneMode = 4009,
        /// <summary>
        /// RemoteConnection raises this code for a hostport with no scheme prefix or with an
        /// unknown scheme.
        /// </summary>
        InvalidConfiguration = 4010,
        HostUnavailable = 4011
    }
}
