/*
 * Runs a salted challenge-response password exchange built on SHA-1 and HMAC-SHA1, in the client
 * or server role chosen by Init. The caller alternates GetMessageTransmit, which builds the next
 * outgoing ArgMap, and OnMessageReceive, which stores the peer's map, and each call advances
 * curAuthState until it reaches complete. The client sends user and nonce, and the server replies
 * with a combined nonce, the salt and the iteration count. The client then sends a proof, which
 * the server verifies before returning a signature for the client to check. Messages and computed
 * values stay in fields between calls, and the helpers share one SHA1, HMACSHA1 and random
 * generator.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Each instance holds the state of a single exchange, so each connection needs its own object,
    /// and Init must run before the first message call.
    /// </summary>
    class AuthScram : ICommAuth, IDisposable
    {
        /// <summary>
        /// The client moves init, firstClient, firstServer, secondClient, complete, entering them
        /// by transmit, receive, transmit, receive; the server passes the same states on the
        /// opposite calls (receive, transmit, receive, transmit).
        /// </summary>
        private enum AuthState
        {
            init,
            firstClient,
            firstServer,
            secondClient,
            secondServer,
            complete
        }

        /// <summary>
        /// Serializes salt generation and the whole password-hashing routine on this instance.
        /// </summary>
        object lockObj = new object();
        /// <summary>
        /// When true, ComputeScram prints the assembled auth message to the console.
        /// </summary>
        private bool debug;

        // The connection is established for a client or server node
        private bool clientFlag;
        private ArgMap _ioParameters;

        UTF8Encoding utf8Encoding = new UTF8Encoding();
        private SHA1 sha = SHA1.Create();
        /// <summary>
        /// Shared HMAC whose Key is reassigned before each use in HashPassword and ComputeScram, so
        /// one computation must finish before another changes the key.
        /// </summary>
        private HMACSHA1 hmac = new HMACSHA1();
        private RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
        /// <summary>
        /// Changed only by Init, GetMessageTransmit and OnMessageReceive; IsComplete reads it.
        /// </summary>
        private AuthState curAuthState;

        // Set to true when the authentication is successful
        private bool successFlag;

        // Contains the error from an authentication exchange or null if none
        private string errMessage;

        // Contains the user information -- set for a Server node only
        private ArgMap userInfo;

        // Contains the first message sent by the Client
        private ArgMap firstClientMessage;

        // Contains the first message sent by the server
        private ArgMap firstServerMessage;

        // Contains the third message sent by the client
        private ArgMap secondClientMessage;

        // Contains the security info used between secondClient and secondServer messages
        private ArgMap _scramRes;

        private Logger log = LogManager.GetLogger("AuthScram");

        

        #region Utility methods

        internal AuthScram()
        {
        }
        // Returns a base64 salt string
        internal String CreateSaltString()
        {
            // 16 random bytes encode to a 24-character base64 string; the exchange also uses this
            // for its client and server nonces.
            return Convert.ToBase64String(CreateSalt());
        }

        // returns an array of bytes representing a salt
        internal byte[] CreateSalt()
        {
            byte[] salt = new byte[16];
            // rand is read under lockObj, the same lock the hashing routine holds.
            lock(lockObj)
                rand.GetBytes(salt);
            return salt;
        }

        // Computes a SHA-1 hash of the supplied password string.  The resulting
        // bytes are base64 encoded and a Base64 encoded message string is returned.
        internal String PreHashPassword(String password)
        {
            // A 20-byte SHA-1 digest becomes a 28-character base64 string; the SecureString
            // HashPassword repeats this step inline when doPreHash is true.
            byte[] passwordBytes = utf8Encoding.GetBytes(password);
            byte[] hashBytes = sha.ComputeHash(passwordBytes, 0, passwordBytes.Length);
            return Convert.ToBase64String(hashBytes);
        }

        // Bases on the PBKDF2 (see RFC 2898) iterated SHA-1 hash algorithm,
        // returns the computed hash bytes base64 encoded.
        internal String HashPassword(String password, String salt, int count, bool doPreHash = true)
        {
            // Throws FormatException when salt is not valid base64; the client path catches that
            // and ends the exchange as failed.
            byte[] saltBytes = Convert.FromBase64String(salt);
            return Convert.ToBase64String(HashPassword(password, saltBytes, count, doPreHash));
        }

        // Bases on the PBKDF2 (see RFC 2898) iterated SHA-1 hash algorithm, but
        // without the base64 encoding.
        internal byte[] HashPassword(String password, byte[] salt, int count, bool doPreHash = true)
        {
            // The characters are moved into a SecureString and the ToCharArray copy is zeroed
            // before hashing.
            SecureString sec_pass = new SecureString();
            char[] str = password.ToCharArray();

            foreach(char ch in str)
                sec_pass.AppendChar(ch);
            Array.Clear(str, 0, str.Length);
            return HashPassword(sec_pass, salt, count, doPreHash);
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA1 giving one 20-byte block: the key is the UTF-8 password (or, with
        /// doPreHash, the UTF-8 of base64(SHA-1(password))), U1 = HMAC(key, salt plus 00 00 00 01),
        /// each later Ui = HMAC(key, Ui-1), and all are XORed. A count of 1 or less yields U1
        /// alone; a count of 3 yields U1^U2^U3.
        /// </summary>
        internal byte[] HashPassword(SecureString password, byte[] salt, int count, bool doPreHash = true)
        {
            byte[] ret;
            lock(lockObj)
            {
                int length = password.Length;
                Char[] raw_password = new Char[length];
                byte[] key = null;

                // Marks the following try as a constrained execution region so the finally blocks
                // that wipe the buffers are prepared ahead of time.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    // The BSTR is an unmanaged plain-text copy; the inner finally zeroes and frees
                    // it even if the copy throws.
                    IntPtr unmanagedPassword = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(password);
                    try
                    {
                        // From this point on we need to keep this area in memory to a minimum
                        System.Runtime.InteropServices.Marshal.Copy(unmanagedPassword, raw_password, 0, length);
                    }
                    finally
                    {
                        System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(unmanagedPassword);
                    }
                    // raw_password is wiped right after encoding; key is wiped in the outer
                    // finally.
                    key = utf8Encoding.GetBytes(raw_password);
                    Array.Clear(raw_password, 0, raw_password.Length);

                    byte[] h;

                    if(doPreHash)
                    {
                        // The sha object is also locked by the top level to prevent another thread accessing it
                        lock(sha)
                        {
                            // Prehash the password
                            h = sha.ComputeHash(key, 0, key.Length);
                            // The base64 text of the digest, not the raw digest, becomes the HMAC
                            // key, the same text PreHashPassword returns.
                            String pass_str = Convert.ToBase64String(h);
                            h = utf8Encoding.GetBytes(pass_str);
                        }
                    }
                    else
                        h = key;
                    // now merge h with the salt and zero out the LSB
                    byte[] saltMerged = new byte[salt.Length + 4];
                    Array.Copy(salt, 0, saltMerged, 0, salt.Length);
                    Array.Clear(saltMerged, salt.Length, 4);
                    // Setting the last byte to 1 makes the four appended bytes the big-endian
                    // block index 1; a 16-byte salt becomes 20 bytes ending 00 00 00 01.
                    saltMerged[saltMerged.Length - 1] = 0x01;

                    hmac.Key = h;
                    byte[] u1 = hmac.ComputeHash(saltMerged);
                    ret = u1;
                    // Each pass feeds the previous U back into the HMAC and folds the new one into
                    // ret; all are 20 bytes, so XorArray's length check holds.
                    for(int i = 1; i < count; i++)
                    {
                        byte[] u2 = hmac.ComputeHash(u1);
                        ret = XorArray(ret, u2);
                        u1 = u2;
                    }
                }
                finally
                {
                    // Runs even when marshalling or hashing throws, so neither plain-text buffer
                    // survives the call.
                    if(key != null)
                        Array.Clear(key, 0, key.Length);
                    if(raw_password != null)
                        Array.Clear(raw_password, 0, raw_password.Length);
                }
            }
            return ret;
        }

        /// <summary>
        /// Decodes the base64 salt and salted password, and returns a map whose clientProof and
        /// serverSig values are base64 text, ready to send or compare.
        /// </summary>
        internal ArgMap ComputeScram(string rc1, string user, string salt, string saltedPassword, int i, string r)
        {
            byte[] saltBytes = Convert.FromBase64String(salt);
            byte[] saltedPasswordBytes = Convert.FromBase64String(saltedPassword);
            byte[] clientProof, serverSignature;
            ComputeScram(rc1, user, saltBytes, saltedPasswordBytes, i, r, out clientProof, out serverSignature);
            ArgMap resMap = new ArgMap();
            resMap["clientProof"] = Convert.ToBase64String(clientProof);
            resMap["serverSig"] = Convert.ToBase64String(serverSignature);
            return resMap;
        }

        internal void ComputeScram(string rc1, string user, byte[] salt, byte[] saltedPassword, int i, string r, out byte[] clientProof, out byte[] serverSignature)
        {
            // ClientKey and ServerKey are both keyed by the salted password; StoredKey =
            // SHA-1(ClientKey) then keys the client signature.
            hmac.Key = saltedPassword;
            // ClientKey = HMAC(saltedPassword, "Client Key")
            byte[] clientKey = hmac.ComputeHash(utf8Encoding.GetBytes("Client Key"));
            byte[] storedKey;
            lock (sha)
            {
                storedKey = sha.ComputeHash(clientKey);
            }

            // Both ends must build this string from identical inputs or the proof and signature
            // won't match; with user bob, rc1 A, r AB and i 4096 it reads n=bob,r=A,r=AB,s=<salt
            // base64>,i=4096,c=biws,r=AB. The count uses the invariant culture so its text doesn't
            // depend on either machine's settings.
            string authMsg = "n=" + user + 
                ",r=" + rc1 + 
                ",r=" + r + 
                ",s=" + Convert.ToBase64String(salt) + 
                ",i=" + Convert.ToString(i, System.Globalization.CultureInfo.InvariantCulture) + 
                ",c=biws,r=" + r;
            if (debug)
                Console.WriteLine("authMsg=" + authMsg);

            hmac.Key = storedKey;
            byte[] authMsgBytes = utf8Encoding.GetBytes(authMsg);
            byte[] clientSignature = hmac.ComputeHash(authMsgBytes);
            // ClientProof = ClientKey XOR HMAC(StoredKey, authMsg); the verifier recomputes it
            // from its own salted password and compares the base64 text.
            clientProof = XorArray(clientKey, clientSignature);

            hmac.Key = saltedPassword;
            byte[] serverKey = hmac.ComputeHash(utf8Encoding.GetBytes("Server Key"));
            hmac.Key = serverKey;
            // ServerSignature = HMAC(ServerKey, authMsg); the server sends it as v and the client
            // compares it with the copy in _scramRes.
            serverSignature = hmac.ComputeHash(authMsgBytes);
        }


        private static byte[] XorArray(byte[] in1, byte[] in2)
        {
            // Example: {0x0F, 0xF0} xor {0xFF, 0x00} gives {0xF0, 0xF0}.
            if(in1.Length != in2.Length)
            {
                // this should be an unrecoverable programming error
                throw new InvalidOperationException("Attempt to xor different size byte arrays");
            }
            byte[] res = new byte[in1.Length];
            for(int i = 0; i < in1.Length; i++)
            {
                res[i] = (byte)(in1[i] ^ in2[i]);
            }
            return res;
        }

        #endregion

        #region ICommAuth implementation
        /// <summary>
        /// Leaves the stored messages and _scramRes in place, but starting from init makes each
        /// role overwrite them before it reads them.
        /// </summary>
        public void Init(bool isClient, ArgMap ioParameters)
        {
            this.clientFlag = isClient;
            // Kept by reference: the client reads user, saltedPw and pw from it and writes a
            // derived saltedPw back.
            this._ioParameters = ioParameters;
            this.curAuthState = AuthState.init;
            this.successFlag = false;
            this.errMessage = null;
        }

        // returns the next handshake message to transmit, null if no
        // message is ready right now
        public ArgMap GetMessageTransmit()
        {
            // A null return means nothing is due in the current state for this role, or the client
            // ended the exchange on its own.
            ArgMap msg = null;
            if (clientFlag)
            {
                switch (curAuthState)
                {
                // First client message: authType s, the user name and a fresh 24-character nonce.
                // The map is kept so the auth message can be rebuilt later.
                case AuthState.init:
                    {
                        msg = new ArgMap();
                        firstClientMessage = msg;
                        String user = _ioParameters.GetString("user");

                        String nonce = CreateSaltString();

                        msg.Put("authType", "s");
                        msg.Put("n", user);
                        msg.Put("r", nonce);
                        curAuthState = AuthState.firstClient;
                    }
                    break;
                // Runs after OnMessageReceive has stored the server's reply. It derives the proof
                // from the user, both r values, the salt and the iteration count.
                case AuthState.firstServer:
                    {
                        String user = firstClientMessage.GetString("n");
                        String rc1 = firstClientMessage.GetString("r");
                        String rs1 = firstServerMessage.GetString("r");
                        String salt = firstServerMessage.GetString("s");
                        int iterationCount = firstServerMessage.GetInt("i");

                        // A stored saltedPw (base64) takes precedence over pw; it has to come from
                        // the same salt and count the server sends, or the proofs differ.
                        String saltedPassword = _ioParameters.GetString("saltedPw");
                        // if we don't have a saltedPassword try using the pw parameter
                        if (saltedPassword == null)
                        {
                            String pw = _ioParameters.GetString("pw");
                            if (pw != null)
                            {
                                try
                                {
                                    // The client hashes without the pre-hash step and caches the
                                    // result under saltedPw, so later reads of the same map skip
                                    // the iterations.
                                    saltedPassword = this.HashPassword(pw, salt, iterationCount, false);
                                    _ioParameters.Put("saltedPw", saltedPassword);
                                }
                                catch
                                {
                                }
                            }
                        }
                        // Failure here ends the exchange without sending anything; the caller gets
                        // null, with IsComplete true and IsSuccess false.
                        if (saltedPassword == null)
                        {
                            successFlag = false;
                            curAuthState = AuthState.complete;
                            log.Log(LogLevel.Error, "Unable to compute saltedPw");
                            return null;
                        }
                        try
                        {
                            _scramRes = this.ComputeScram(rc1, user, salt, saltedPassword, iterationCount, rs1);
                        }
                        catch(Exception e)
                        {
                            successFlag = false;
                            curAuthState = AuthState.complete;
                            log.Error("Exception computing SCRAM", e);
                            return null;
                        }
                        msg = new ArgMap();
                        // r echoes the combined nonce the server sent, and the server checks it
                        // before verifying p.
                        msg.Put("r", rs1);
                        msg.Put("p", _scramRes.GetString("clientProof"));
                        curAuthState = AuthState.secondClient;
                    }
                    break;
                default:
                    break;
                }
            }
            else
            {
                switch(curAuthState){
                // Server first reply: after the user lookup it sends the user's salt and count
                // with r = client nonce followed by a fresh server nonce. saltCount is 16 when the
                // record lacks it.
                case AuthState.firstClient:
                    {
                        msg = new ArgMap();
                        firstServerMessage = msg;
                        CommAuthGetUserDel getUser = CommAuthFactory.GetUserHandler();
                        if (firstClientMessage == null)
                        {
                            // Error replies carry only e and end the exchange; the client's
                            // OnMessageReceive records that text in errMessage.
                            msg.Put("e", "invalid client message");
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            return msg;
                        }
                        string rc1 = firstClientMessage.GetString("r");
                        string user = firstClientMessage.GetString("n");

                        // The delegate from CommAuthFactory receives the user name and the
                        // connection parameters; a null result is treated as an unknown user.
                        this.userInfo = getUser(user, _ioParameters);
                        if (userInfo == null)
                        {
                            msg.Put("e", "No such user");
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            return msg;
                        }

                        string salt = userInfo.GetString("salt");
                        int saltCount = userInfo.GetInt("saltCount", 16);

                        string rs1 = CreateSaltString();
                        String rx1 = rc1 + rs1;

                        msg.Put("r", rx1);
                        msg.Put("s", salt);
                        msg.Put("i", saltCount);

                        curAuthState = AuthState.firstServer;
                        break;
                    }

                // Server check: compare the echoed nonce, recompute the proof from the stored
                // salted password, and return the server signature as v only on a match.
                case AuthState.secondClient:
                    {
                        msg = new ArgMap();
                        if (firstClientMessage == null)
                        {
                            msg.Put("e", "invalid client message");
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            return msg;
                        }
                        if (secondClientMessage.Contains("e"))
                        {
                            msg.Put("e", "client error");
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            return msg;
                        }
                        string rc1 = firstClientMessage.GetString("r");
                        string user = firstClientMessage.GetString("n");

                        string saltedPassword = userInfo.GetString("saltedPw");

                        // rs1 here is the full r the server sent (client nonce plus server nonce),
                        // which the client echoes unchanged.
                        String rs1 = firstServerMessage.GetString("r");
                        String salt = userInfo.GetString("salt");
                        int saltCount = userInfo.GetInt("saltCount", 16);

                        string rx1 = secondClientMessage.GetString("r");
                        string p = secondClientMessage.GetString("p");
                        if (!rs1.Equals(rx1))
                        {
                            msg.Put("e", "Invalid r");
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            return msg;
                        }
                        ArgMap serverScram = null;
                        try
                        {
                            // The same rs1 goes into ComputeScram as on the client, so both ends
                            // build the same auth message.
                            serverScram = this.ComputeScram(rc1, user, salt, saltedPassword, saltCount, rs1);
                        }
                        catch(Exception e)
                        {
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            log.Error("Exception computing SCRAM",e);
                            msg.Put("e", e.Message);
                            return msg;
                        }
                        string clientProof = serverScram.GetString("clientProof");
                        // Proofs are compared as base64 strings; any difference fails the
                        // exchange.
                        if (!p.Equals(clientProof))
                        {
                            this.successFlag = false;
                            this.curAuthState = AuthState.complete;
                            msg.Put("e", "Authentication failed");
                            return msg;
                        }
                        String serverSig = serverScram.GetString("serverSig");
                        msg.Put("v", serverSig);
                        this.successFlag = true;
                        this.curAuthState = AuthState.complete;
                    }
                    break;
                default:
                    break;
                }
            }
            return msg;
        }
        public void OnMessageReceive(ArgMap message)
        {
            // Any incoming map with e ends the exchange as failed for either role, before the
            // state is checked.
            if(message.ContainsKey("e"))
            {
                curAuthState = AuthState.complete;
                successFlag = false;
                errMessage = message.GetString("e");
                return;
            }
            if (clientFlag)
            {
                switch (curAuthState)
                {
                case AuthState.firstClient:
                    // The server's reply (r, s, i) is kept for the proof computation in
                    // GetMessageTransmit.
                    this.firstServerMessage = message;
                    curAuthState = AuthState.firstServer;
                    break;
                case AuthState.secondClient:
                    {
                        String serverSig = message.GetString("v");
                        // Success requires the server's v to equal the signature computed locally,
                        // showing the server derived the same keys.
                        if (!serverSig.Equals(_scramRes.GetString("serverSig")))
                        {
                            successFlag = false;
                        }
                        else
                        {
                            successFlag = true;
                        }
                        curAuthState = AuthState.complete;
                    }
                    break;
                default:
                    break;
                }
            }
            else
            {
                switch (curAuthState)
                {
                case AuthState.init:
                    // The first client map (n, r) and later the proof map (r, p) are stored here;
                    // GetMessageTransmit answers each one. Maps arriving in other states are
                    // ignored.
                    this.firstClientMessage = message;
                    curAuthState = AuthState.firstClient;
                    break;
                case AuthState.firstServer:
                    this.secondClientMessage = message;
                    curAuthState = AuthState.secondClient;
                    break;
                default:
                    break;
                }
            }
        }
        
        // Returns true if the authentication was successful -- only valid if
        // isComplete returns true
        public bool IsSuccess
        {
            get
            {
                return successFlag;
            }
        }

        // Returns true if the authentication is complete -- authentication might
        // be successful or unsuccessful
        public bool IsComplete
        {
            get
            {
                // Errors, failed checks and successes all end in complete, so IsSuccess is read
                // after this turns true.
                return (curAuthState == AuthState.complete);
            }
        }
        #endregion

        #region IDisposable implementation
        public void Dispose() {
            Dispose (true);
            GC.SuppressFinalize (this);
        }

        /// <summary>
        /// Clears the HMAC and disposes the random generator, then nulls both; CreateSalt and the
        /// hashing methods can no longer be used on the instance.
        /// </summary>
        protected virtual void Dispose(bool disposing){
            if (disposing) {
                if(hmac != null) {
                    hmac.Clear();
                    hmac = null;
                }
                if(rand != null) {
                    rand.Dispose();
                    rand = null;
                }
            }
        }
        #endregion
    }
}
