using System;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// CommunicationIOAuthenticator is a basic ICommunicationIO decorator.  It sits on top
	/// of a communication connection and implements authentication.
	/// </summary>
	public sealed class CommunicationIOAuthenticator : ICommunicationIO, ICommunicationNotifier, IDisposable
	{
		/// <summary>
		/// Volatile because Close nulls it; readers take a local copy before use.
		/// </summary>
		private volatile ICommunicationIO _io;

		private ArgMap _ioParameters;

		private volatile ICommunicationNotifier _notifier;

		/// <summary>
		/// Create a Communication IO authenticator. </summary>
		/// <param name="isClient"> Is this the client </param>
		/// <param name="io"> The decorated ICommunicationIO </param>
		public CommunicationIOAuthenticator(bool isClient, ICommunicationIO io)
		{
			this.isClient = isClient;
			this._io = io;
		}

		/// <summary>
		/// Note that this is a basic decorator / filter - we don't change the parameters,
		/// just make sure there's an Init() call for later.
		/// </summary>
		void ICommunicationIO.Init(ArgMap ioParameters, ICommunicationNotifier notifier)
		{
			this._ioParameters = ioParameters;
			this._notifier = notifier;

			// Only "s" selects SCRAM. Any other value, including the default "n", means no
			// authentication exchange.
			string authType = ioParameters.GetString("authType", "n");
			isScram = "s".Equals(authType);

			// Only the client builds SCRAM state here. A server learns the type from the client's
			// first message in DoAuthorize.
			if (isScram && isClient)
			{
				authScram = new AuthScram();
				authScram.Init(isClient, ioParameters);
			}

			authorizing = true;
			connected = false;
			// Passing this as the notifier makes every event from the decorated IO go through
			// authentication before it reaches the caller's notifier.
			_io.Init(ioParameters, this);
		}

		bool isScram, isClient, haveServerScram;
		AuthScram authScram;
		bool authorizing;
		bool connected;

		DisconnectError authErrCode;
		string authErrMessage;

		void ICommunicationIO.SendMessage(ArgMap message)
		{
			// After Close has nulled _io, sends are silently dropped.
			ICommunicationIO io = _io; 
			if (io == null)
			{
				return;
			}

			io.SendMessage(message);
		}

		void ICommunicationIO.Close()
		{
			Close(DisconnectError.None, null);
		}

		// CommunicationIO notification interface ********************************

		/// <summary>
		/// When the connection is established, the client will start the authorization process
		/// by sending a Scram request.  If it's NONE, then never mind.  A server will never
		/// get an OnConnectionEstablished until the authorization is done.
		/// </summary>
		void ICommunicationNotifier.OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters)
		{
			if (isClient)
			{
				DoAuthorize(null);
			}
			else
			{
				// On the server, securityType "L" skips authentication and reports the connection
				// at once. Otherwise it waits for the client's first message.
				if ("L".Equals(connectionParameters.GetString("securityType", "l")))
				{
					authorizing = false;
					connected = true;
					_notifier.OnConnectionEstablished(this, _ioParameters);
				}
			}
		}

		/// <summary>
		/// Do the processing of the authorization.  Receive can be null for Client initiation. 
		/// </summary>
		/// <param name="receive"> Authenticated message </param>
		private void DoAuthorize(ArgMap receive)
		{
			ArgMap send = null;

			// On the server, the client's first message decides the auth type, so receive must not
			// be null here.
			if (!isClient && !haveServerScram)
			{
				string authType = receive.GetString("Value|authType", "n");
				string allowedAuthTypes = _ioParameters.GetString("allowedAuthType", "ns");
				// A type that is not one character, is "@", or is not in the allowed list is
				// rejected. The exception is when "@" is allowed and connectionInfo.isLocal is
				// true; then the type falls through and is treated as no authentication unless it
				// is "s".
				if (authType.Length != 1 || authType == "@" || allowedAuthTypes.IndexOf(authType, StringComparison.Ordinal) < 0)
				{
					ArgMap connInfo = receive.GetArgMap("connectionInfo");
					bool isLocal = (connInfo != null) ? connInfo.GetBool("isLocal", false) : false;
					if (!(allowedAuthTypes.IndexOf("@", StringComparison.OrdinalIgnoreCase) >= 0 && isLocal))
					{
						connected = true;
						Close(DisconnectError.AuthenticationFailed, "Authentication failed, disallowed authentication type");
						return;
					}
				}

				isScram = "s".Equals(authType);
				if (isScram)
				{
					authScram = new AuthScram();
					authScram.Init(isClient, _ioParameters);
				}

				haveServerScram = true;
			}

			if (!isScram)
			{
				if (isClient)
				{
					// Without SCRAM the client still sends an empty Value map, so the server's
					// DoAuthorize runs and settles on the default type "n".
					ArgMap message = new ArgMap
					{
						["Value"] = new ArgMap(),
					};
					_io.SendMessage(message);
				}

				authorizing = false;
				connected = true;
				_notifier.OnConnectionEstablished(this, _ioParameters);
			}
			else
			{
				if (receive != null)
				{
					ArgMap value = receive.GetArgMap("Value");
					if (value == null)
					{
						Close(DisconnectError.AuthenticationFailed, "Authentication failed, bad format");
						return;
					}

					authScram.OnMessageReceive(value);
				}

				// Any pending SCRAM reply is sent before completion is checked. This way the final
				// step still goes out when this side finishes.
				send = authScram.GetMessageTransmit();
				if (send != null)
				{
					ArgMap message = new ArgMap
					{
						["Value"] = send,
					};
					_io.SendMessage(message);
				}

				if (authScram.IsComplete)
				{
					if (authScram.IsSuccess)
					{
						authorizing = false;
						connected = true;
						// Dropping authScram on success leaves nothing for Dispose to release.
						authScram = null;
						ICommunicationNotifier notifier = _notifier;
						if (notifier != null)
						{
							notifier.OnConnectionEstablished(this, _ioParameters);
						}
					}
					else
					{
						Close(DisconnectError.AuthenticationFailed, "Authentication failed");
					}
				}
			}
		}

		void ICommunicationNotifier.OnConnectionDisconnect(DisconnectError errCode, string reason)
		{
			// An authentication failure recorded by Close replaces the code and reason reported by
			// the lower layer.
			if (authErrCode != DisconnectError.None)
			{
				errCode = authErrCode;
				reason = authErrMessage;
			}

			ICommunicationNotifier notifier = _notifier;
			// Clearing the notifier means the disconnect is reported at most once and later
			// messages are no longer forwarded.
			_notifier = null;
			if (notifier != null)
			{
				notifier.OnConnectionDisconnect(errCode, reason);
			}
		}

		/// <summary>
		/// When the authorization process is in process, then authentication messages go
		/// to the authorizer.  Once authentication is complete, messages go to the
		/// _notifier. </summary>
		/// <param name="message">  </param>
		void ICommunicationNotifier.OnMessageReceived(ArgMap message)
		{
			// While authorizing, every message goes to DoAuthorize and none reaches the notifier.
			if (authorizing)
			{
				DoAuthorize(message);
			}
			else
			{
				ICommunicationNotifier notifier = _notifier;
				if (notifier != null)
				{
					notifier.OnMessageReceived(message);
				}
			}
		}

		/// <summary>
		/// Keeps the latest non-None code and non-null message. A repeat call finds _io null and
		/// only updates the recorded error.
		/// </summary>
		private void Close(DisconnectError errCode, string message)
		{
			if (errCode != DisconnectError.None)
			{
				authErrCode = errCode;
			}

			if (message != null)
			{
				authErrMessage = message;
			}

			if (_io != null)
			{
				_io.Close();
			}

			_io = null;
		}

		/// <summary>
		/// Implement IDisposable. </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases unmanaged and - optionally - managed resources. </summary>
		/// <param name="disposing"> <c>true</c> to release both managed and unmanaged resources;
		///                          <c>false</c> to release only unmanaged resources. </param>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (authScram != null)
				{
					authScram.Dispose();
					authScram = null;
				}
			}
		}
	}
}
