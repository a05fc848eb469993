/*
 * Carries framed messages over one TCP connection for an ICommunicationNotifier. Init builds the
 * send and receive coders, normalizes the host/port and queues ReadLoop on the thread pool.
 * ReadLoop opens the link (or reads the peer's one-byte security type), may switch to TLS, reports
 * the connection, then pumps DoReceive into OnMessageReceived. Each frame is the LxiMagic header
 * followed by one coder-encoded ArgMap or ArgList. A list is handed out one map per DoReceive.
 * CloseLink runs once and is the single path that tears down the streams and reports the
 * disconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Security.Authentication;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
    public sealed class CommunicationIOTcpSocket : ICommunicationIO, IDisposable
    {
        private Logger log;
        private bool debugFull;
        private bool isServer = false;
        private bool sslDebug = false;

        private static X509Certificate2 mProtocolCert;

        private ArgMap _ioParameters;
        private ICommunicationNotifier _notifier;

        /// <summary>
        /// Set only when the peer's security byte was uppercase L. It makes the first DoReceive
        /// read one header byte fewer, and is then cleared.
        /// </summary>
        private bool gotL;

        // This is set to true to indicate that no more callbacks should be made _notifier nor
        // should routines access any associated variables
        private bool isConnectedFlag;

        // close has been called
        private bool isClosed;

        private TcpClient _tcpClient;
        /// <summary>
        /// Holds the pending batch from the last decoded ArgList and the index of the next map to
        /// hand out. Null means the next DoReceive must read a new frame.
        /// </summary>
        private ArgList messageList;
        private int nextMessage2Read;
        private Stream readStream;
        private Stream writeStream;

        private LxiBinaryObjectCoder recvCoder;
        private LxiBinaryObjectCoder sendCoder;
        /// <summary>
        /// receivedCoderFlags holds the flags the receive coder reported. hasSetCoderFlags becomes
        /// true once SendMessage has copied them into sendCoder, which also stops DoReceive from
        /// refreshing them.
        /// </summary>
        private bool hasSetCoderFlags;
        private ArgMap receivedCoderFlags;

        /// <summary>
        /// The host/port string after Init strips the tcp: prefix and the slashes. On an
        /// already-connected socket, ReadLoop replaces it with the remote endpoint.
        /// </summary>
        private string tcpUrl;

        // guards whether called from multiple
        private bool tcpIsOpening;

        /// <summary>
        /// Constructor used by subclass from a client/server connection type
        /// </summary>
        public CommunicationIOTcpSocket()
        {
            log = new Logger("ClientTcpSocket");
            isConnectedFlag = false;
        }

        void ICommunicationIO.Init(ArgMap ioParameters, ICommunicationNotifier notifier)
        {
            // Keeps its own ArgMap built from the parameters. ReadLoop later writes the negotiated
            // securityType into this one.
            _ioParameters = new ArgMap(ioParameters);
            _notifier = notifier;

            // debugFull turns on JSON tracing of every sent and received map. Both coders are
            // configured from the same parameters.
            debugFull = ioParameters.GetBool("debugFull", debugFull);
            recvCoder = new LxiBinaryObjectCoder();
            recvCoder.SetOptions(ioParameters);

            sendCoder = new LxiBinaryObjectCoder();
            sendCoder.SetOptions(ioParameters);

            if (!isConnectedFlag)
            {
                tcpUrl = ioParameters.GetString("hostport");

                tcpUrl = ioParameters.GetString("tcpHostPort", tcpUrl);

                if (tcpUrl == null)
                {
                    throw new ArgumentException("Missing IO_HOSTPORT in client tcp socket");
                }

                log.Debug("Connecting to " + tcpUrl);
                if (tcpUrl.StartsWith("tcp:", StringComparison.InvariantCultureIgnoreCase))
                {
                    tcpUrl = tcpUrl.Replace("tcp:", string.Empty);
                }
                tcpUrl = tcpUrl.Replace("/", string.Empty);

                if (tcpUrl == string.Empty)
                {
                    tcpUrl = "localhost";
                }
            }

            // Connecting, the handshake and all reading happen on this pool thread, so Init
            // returns before the connection exists.
            MThreadPool.QueueUserWorkItem(ReadLoop, "TcpSocket.readLoop");
        }        // end Init

        /// <summary>
        /// Client-side open. openTimeout defaults to 15000 and is passed on divided by 1000, so 15.
        /// Any failure closes the link with UnableToConnect.
        /// </summary>
        private void TcpOpen()
        {
            string securityType = _ioParameters.GetString("securityType", "l");
            long timeout = _ioParameters.GetLong("openTimeout", 15000L);
            // this is protect from doing the connection in multiple threads
            lock (this)
            {
                // The check-and-set under the lock lets only one thread connect; a second caller
                // returns at once. The flag is cleared in finally whether or not the connect
                // worked.
                if (tcpIsOpening)
                {
                    return;
                }
                tcpIsOpening = true;
            }
            try
            {
                _tcpClient = CommunicationUtilities.TcpConnect(tcpUrl, (int)(timeout / 1000));
                FinishOpening();
                // The comparison is case-sensitive, so only uppercase L skips the byte. With the
                // default l, the byte for l is sent for the peer to check.
                if (!"L".Equals(securityType))
                {
                    writeStream.WriteByte((byte)(securityType.ToCharArray())[0]);
                    writeStream.Flush();
                }
            }
            catch (Exception ex)
            {
                log.Info("Connecting failed");
                CloseLink(DisconnectError.UnableToConnect, "Connect failed: " + ex.Message);
            }
            finally
            {
                tcpIsOpening = false;
            }
        }

        /// <summary>
        /// Finish the open tasks for a singleton TCP socket.  
        /// This can be called either by old TCP socket code or ARBITER accepting a TCP socket.
        /// </summary>
        private void FinishOpening()
        {
            // timeout (default 60000) becomes the read and write timeout in milliseconds. Both
            // directions start on the same plain stream and may later be replaced by TLS and
            // buffering.
            long timeout = _ioParameters.GetLong("timeout", 60000L);

            NetworkStream networkStream = _tcpClient.GetStream();
            networkStream.ReadTimeout = (int)timeout;
            networkStream.WriteTimeout = (int)timeout;

            readStream = networkStream;
            writeStream = networkStream;

            // Marks the link usable; ReadLoop and SendMessage both test this flag.
            isConnectedFlag = true;
        }        // end FinishOpening

        /// <summary>
        /// Runs for the life of the connection on the pool thread and ends by calling CloseLink,
        /// either with a specific reason or with Closed.
        /// </summary>
        private void ReadLoop()
        {
            string securityType = _ioParameters.GetString("securityType", "l");
            // With the default ls, an incoming byte of L, l, S or s passes, because the match
            // ignores case; any other byte closes the link.
            string allowedSecTypes = _ioParameters.GetString("allowedSecTypes", "ls");
            bool isLoopback = false;
            string connectionClosedReason = null;

            // Resets the per-connection decoding state before the first frame is read.
            messageList = null;
            hasSetCoderFlags = false;
            // If the socket is not yet connected, this side dials out. Otherwise the peer speaks
            // first with its security byte.
            if (!isConnectedFlag)
            {
                log.Debug("Connecting to " + tcpUrl);
                TcpOpen();
            }
            else
            {
                FinishOpening();
                try
                {
                    // ReadByte gives -1 at end of stream, which is treated as a bad handshake.
                    int secTypeVal = readStream.ReadByte();
                    if (secTypeVal < 0)
                    {
                        throw new Exception("Invalid security type");
                    }
                    { // check the requested security type to make sure it is allowed
                        securityType = Convert.ToString((char)secTypeVal, CultureInfo.InvariantCulture);
                        if (allowedSecTypes.IndexOf(securityType, StringComparison.InvariantCultureIgnoreCase) < 0)
                        {
                            throw new Exception("Disallowed security type");
                        }
                    }
                    _ioParameters["securityType"] = securityType;
                    gotL = "L".Equals(securityType);
                    // Records the remote endpoint for logging and whether it is loopback, for the
                    // first message's connectionInfo.
                    IPEndPoint ep = ((IPEndPoint)_tcpClient.Client.RemoteEndPoint);
                    tcpUrl = ep.ToString();
                    isLoopback = IPAddress.IsLoopback(ep.Address);
                    log.Info("Server Connection from " + tcpUrl + ", secType=" + securityType);
                }
                catch (Exception ex)
                {
                    CloseLink(DisconnectError.Error, ex.Message);
                    return;
                }
            }
            // CloseLink clears isConnectedFlag. These checks therefore stop here when opening or
            // TLS setup failed, or when another thread closed the link.
            if (!isConnectedFlag)
                return;        // closed by other thread

            // A security type of exactly lowercase s switches both streams to TLS.
            if ("s".Equals(securityType))
            {
                StartSslConnection();
            }
            if (!isConnectedFlag)
                return;        // closed by other thread
            // Writes are buffered from here on, and SendMessage flushes after every frame.
            writeStream = new BufferedStream(writeStream);
            try
            {
                isConnectedFlag = true;
                _notifier.OnConnectionEstablished(this, _ioParameters);

                // Only the first received map carries connectionInfo with isLocal; later maps are
                // passed on unchanged.
                ArgMap connInfo = new ArgMap();
                connInfo["isLocal"] = isLoopback;
                ArgMap message = DoReceive();
                if (message != null)
                {
                    message["connectionInfo"] = connInfo;
                    _notifier.OnMessageReceived(message);
                    // keep going while there is data
                    while (true)
                    {
                        message = DoReceive();
                        // DoReceive returns null only once readStream has been cleared by
                        // CloseLink.
                        if (message == null)
                        {
                            break;
                        }
                        _notifier.OnMessageReceived(message);
                        if (!isConnectedFlag)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read errors are traced only while the link is still up, but the reason is kept
                // either way.
                if (isConnectedFlag)
                {
                    if (log.IsTraceEnabled)
                    {
                        log.Trace("Exception reading TCP connection", ex);
                    }
                }
                connectionClosedReason = "Exception reading TCP connection: " + ex.Message;
            }
            // If the link is still up with a recorded exception, it closes as Disconnected.
            // Otherwise it reports Closed, which does nothing if CloseLink already ran.
            if (isConnectedFlag)
            {
                if (connectionClosedReason != null)
                {
                    CloseLink(DisconnectError.Disconnected, connectionClosedReason);
                    return;
                }
            }
            CloseLink(DisconnectError.Closed, "Remote disconnected");
        }

        /// <summary>
        /// Wraps the current read stream in an SslStream and, after authenticating, uses it for
        /// both directions. The client authenticates against the name mProtocol without client
        /// certificates; the server uses mProtocolCert. On failure the link closes with
        /// UnableToConnect, which ReadLoop notices through isConnectedFlag.
        /// </summary>
        private void StartSslConnection()
        {
            long timeout = _ioParameters.GetLong("timeout", 60000L);
            SslStream sslStream = null;
            try
            {
                // Passing false makes closing the SslStream also close the network stream beneath
                // it.
                readStream = sslStream = new SslStream(readStream, false
                    , new RemoteCertificateValidationCallback(ClientCertValidation)
                    );
                sslStream.WriteTimeout = sslStream.ReadTimeout = (int)timeout;
                if (!isServer)
                {
                    sslStream.AuthenticateAsClient("mProtocol",
                        null, SslProtocols.None, false);
                }
                else
                {
                    sslStream.AuthenticateAsServer(mProtocolCert, false, SslProtocols.None, false);
                }
                if (log.IsDebugEnabled)
                {
                    log.Debug("Ssl Protocol = " + sslStream.SslProtocol.ToString());
                    if (sslDebug)
                    {
                        log.Debug("Remote certificate = " + sslStream.RemoteCertificate.ToString());
                        log.Debug("Key Exchange = " + sslStream.KeyExchangeAlgorithm.ToString()
                            + " " + Convert.ToString(sslStream.KeyExchangeStrength, CultureInfo.InvariantCulture));
                        log.Debug("Hash = " + sslStream.HashAlgorithm.ToString()
                            + " " + Convert.ToString(sslStream.HashStrength, CultureInfo.InvariantCulture));
                    }
                    log.Debug("Cipher = " + sslStream.CipherAlgorithm.ToString()
                        + " " + Convert.ToString(sslStream.CipherStrength, CultureInfo.InvariantCulture));
                }
                readStream = sslStream;
                writeStream = sslStream;
            }
            catch (Exception e)
            {
                log.Error("Exception setting up SSL", e);
                CloseLink(DisconnectError.UnableToConnect, "SSL Connect failed: " + e.Message);
            }
        }        // end StartSslConnection

        /// <summary>
        /// The server side accepts any certificate. The client side accepts a server certificate
        /// only when its issuer starts with CN=mProtocol, compared case-insensitively.
        /// </summary>
        internal bool ClientCertValidation(object sender, X509Certificate cert,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (isServer)
                return true;
            return cert.Issuer != null && cert.Issuer.StartsWith("CN=mProtocol", StringComparison.InvariantCultureIgnoreCase);
        }        // end ClientCertValidation

        void ICommunicationIO.Close()
        {
            CloseLink(DisconnectError.Closed, "Client close");
        }        // end Close

        /// <summary>
        /// Tears the link down once: the isClosed check under the lock makes later calls return at
        /// once. The write stream is closed under sendCoder's lock so it cannot close in the middle
        /// of a SendMessage frame. Close errors are ignored. The notifier is told once and then
        /// dropped, so no callback follows a disconnect.
        /// </summary>
        private void CloseLink(DisconnectError code, string message)
        {
            lock (this)
            {
                if (isClosed)
                {
                    return;
                }
                isClosed = true;
                isConnectedFlag = false;
            }
            if (sendCoder != null)
            {
                lock (sendCoder)
                {
                    if (writeStream != null)
                    {
                        try
                        {
                            writeStream.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            writeStream = null;
            if (readStream != null)
            {
                try
                {
                    readStream.Close();
                }
                catch (Exception)
                {
                }
            }
            readStream = null;
            if (_tcpClient != null)
            {
                try
                {
                    _tcpClient.Close();
                }
                catch (Exception)
                {
                }
            }
            _tcpClient = null;
            if (_notifier != null)
            {
                _notifier.OnConnectionDisconnect(code, message);
            }
            _notifier = null;
            messageList = null;
        }        // end CloseLink

        /// <summary>
        /// Returns the next received map, or null once readStream is cleared. A new frame is read
        /// only when no batch is pending. Example: a decoded list of three maps is returned over
        /// three calls with nextMessage2Read at 0, 1 and 2; after the third, Count 3 &lt;= 3 clears
        /// messageList. A bad header throws, which ends ReadLoop with Disconnected.
        /// </summary>
        private ArgMap DoReceive()
        {
            Stream stream;
            // Takes the stream into a local under the lock, so a concurrent CloseLink cannot null
            // it partway through this call.
            lock (this)
            {
                stream = readStream;
                if (stream == null)
                {
                    return null;
                }
            }
            if (messageList == null)
            {
                // Reads only LxiMagic.Length - 1 bytes and matches them from index 1. The security
                // byte already consumed stands for the header's first byte, and this happens only
                // for the first frame.
                if (gotL)
                {
                    // test for message headers
                    byte[] buffer = CommunicationUtilities.ReadBytes(stream, CommunicationAttributes.LxiMagic.Length - 1);
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        if (buffer[i] != CommunicationAttributes.LxiMagic[i + 1])
                        {
                            throw new Exception("Server received invalid message header: "
                                + BitConverter.ToString(buffer));
                        }
                    }
                    gotL = false;
                }
                else
                {
                    // test for message headers
                    byte[] buffer = CommunicationUtilities.ReadBytes(stream, CommunicationAttributes.LxiMagic.Length);
                    if (!CommunicationUtilities.ByteArrayEquals(CommunicationAttributes.LxiMagic, buffer))
                    {
                        throw new Exception("Server received invalid message header: "
                            + BitConverter.ToString(buffer));
                    }
                }

                object msg = recvCoder.Decode(stream);
                // Flags are captured from each decoded frame until SendMessage has passed them to
                // sendCoder.
                if (!hasSetCoderFlags)
                {
                    receivedCoderFlags = recvCoder.ReceivedFlags;
                }

                if (msg is ArgList)
                {
                    messageList = (ArgList)msg;
                    nextMessage2Read = 0;
                }
                else
                {
                    // A single ArgMap is wrapped in a one-item list, so both kinds of frame share
                    // the batch path below.
                    ArgMap args = (ArgMap)msg;
                    messageList = new ArgList
                    {
                        args
                    };
                    nextMessage2Read = 0;
                }
            }
            ArgMap data = (ArgMap)messageList[nextMessage2Read++];
            if (messageList.Count <= nextMessage2Read)
            {
                messageList = null;
            }
            if (debugFull)
            {
                if (log.IsTraceEnabled)
                {
                    log.Trace("doRecv(" + Json.Encode(data) + ")");
                }
            }
            return data;
        }        // end DoReceive

        /// <summary>
        /// Drops the message with a warning when the link is down. Otherwise the whole frame is
        /// encoded into memory first. The header and bytes are then written and flushed under
        /// sendCoder's lock, so frames from concurrent senders do not interleave. Any exception
        /// closes the link with Error.
        /// </summary>
        void ICommunicationIO.SendMessage(ArgMap message)
        {
            if (!isConnectedFlag)
            {
                log.Warn("CommunicationIOTcpSocket: sending message on closed connection");
                return;
            }
            if (debugFull)
            {
                if (log.IsTraceEnabled)
                {
                    log.Trace("sendMessage(" + Json.Encode(message) + ")");
                }
            }
            MemoryStream wrBuf = new MemoryStream();
            try
            {
                lock (sendCoder)
                {
                    // The first send after a frame has been decoded hands the receive coder's
                    // flags to sendCoder, once.
                    if (!hasSetCoderFlags && receivedCoderFlags != null)
                    {
                        sendCoder.ReceivedFlags = receivedCoderFlags;
                        hasSetCoderFlags = true;
                    }
                    sendCoder.Encode(wrBuf, message);

                    {
                        byte[] wrBytes = wrBuf.ToArray();
                        writeStream.Write(CommunicationAttributes.LxiMagic, 0, CommunicationAttributes.LxiMagic.Length);
                        writeStream.Write(wrBytes, 0, wrBytes.Length);
                        writeStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                if (isConnectedFlag)
                {
                    if (log.IsTraceEnabled)
                    {
                        log.Trace("Exception sendMessage", ex);
                    }
                }
                CloseLink(DisconnectError.Error, "sending error: " + ex.Message);
            }
        }        // end SendMessage

        /// <summary>
        /// Disposes only the streams; the TCP client and notifier are released by CloseLink.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (readStream != null)
                {
                    readStream.Dispose();
                    readStream = null;
                }
                if (writeStream != null)
                {
                    writeStream.Dispose();
                    writeStream = null;
                }
            }
        }
    }      }
