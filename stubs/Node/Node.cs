// Stand-in for the fabric node: the server that the part 001 client (RemoteConnection) links to, routing
// between its clients, and for the kf.json server of the client's mlink: flow. Written from what the
// client requires; it frames with the project's own LxiBinaryObjectCoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.CommunicationsFabric.Node
{
    /// <summary>
    /// Usage: Node [--port 8766] [--user name:pw]... [--users FILE] [--kfjson PORT]
    /// FILE holds one name:pw a line. With --kfjson, GET /kf.json?loginToken=name on that port answers
    /// the user's salted password and this node's address.
    /// </summary>
    public static class Program
    {
        const int Iterations = 4096;
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("LXI\n");
        static readonly object gate = new object();
        static readonly List<Link> links = new List<Link>();
        static readonly Dictionary<string, ArgMap> directory = new Dictionary<string, ArgMap>();
        static readonly Dictionary<string, byte[][]> users = new Dictionary<string, byte[][]>();   // name -> salt, saltedPw
        static string nodeId, agentTopic;
        static int port = 8766;
        static X509Certificate2 cert;

        public static int Main(string[] args)
        {
            int kfPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2) {
                switch (args[i]) {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--user": AddUser(args[i + 1]); break;
                case "--users": foreach (string line in File.ReadAllLines(args[i + 1])) if (line.Trim().Length > 0) AddUser(line.Trim()); break;
                case "--kfjson": kfPort = int.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine("Usage: Node [--port 8766] [--user name:pw]... [--users FILE] [--kfjson PORT]"); return 2;
                }
            }
            nodeId = Convert.ToHexString(MD5.HashData(Guid.NewGuid().ToByteArray()));
            agentTopic = "/p/Agent-" + nodeId;

            using (RSA rsa = RSA.Create(2048)) {
                var req = new CertificateRequest("CN=mProtocol", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            if (kfPort != 0) {
                var http = new HttpListener();
                http.Prefixes.Add("http://127.0.0.1:" + kfPort + "/");
                http.Start();
                new Thread(() => ServeKfJson(http)) { IsBackground = true }.Start();
                Console.WriteLine("kf.json at http://127.0.0.1:" + kfPort + "/kf.json?loginToken=<user>");
            }
            Console.WriteLine("listening on 127.0.0.1:" + port + ", node id " + nodeId);
            while (true) {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(new Link(tcp))) { IsBackground = true }.Start();
            }
        }

        static void AddUser(string namePw)
        {
            int colon = namePw.IndexOf(':');
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] saltedPw = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(namePw.Substring(colon + 1)), salt,
                                                        Iterations, HashAlgorithmName.SHA1, 20);
            users[namePw.Substring(0, colon)] = new[] { salt, saltedPw };
        }

        /// <summary>
        /// kf.json of the mlink: flow: the login token names a user, whose salted password is handed out.
        /// </summary>
        static void ServeKfJson(HttpListener http)
        {
            while (true) {
                HttpListenerContext ctx = http.GetContext();
                string token = ctx.Request.QueryString["loginToken"];
                byte[][] user;
                if (ctx.Request.Url.AbsolutePath == "/kf.json" && token != null && users.TryGetValue(token, out user)) {
                    var kf = new ArgMap();
                    kf["mLinkServer"] = "127.0.0.1:" + port;
                    kf["logintoken"] = token;
                    kf["saltedPw"] = Convert.ToBase64String(user[1]);
                    byte[] body = Encoding.UTF8.GetBytes(Json.Encode(kf));
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                } else {
                    ctx.Response.StatusCode = 401;
                }
                ctx.Response.Close();
            }
        }

        class Link
        {
            internal readonly TcpClient Tcp;
            internal Stream Stream;
            internal string Id;
            internal bool Connected;
            internal bool AfterL;
            internal readonly HashSet<string> Subs = new HashSet<string>();
            internal readonly HashSet<string> SentHosts = new HashSet<string>();
            internal readonly HashSet<string> SentTopics = new HashSet<string>();
            internal readonly HashSet<string> DirHosts = new HashSet<string>();
            readonly LxiBinaryObjectCoder sendCoder = new LxiBinaryObjectCoder();
            readonly LxiBinaryObjectCoder recvCoder = new LxiBinaryObjectCoder();
            readonly Queue<ArgMap> batch = new Queue<ArgMap>();

            internal Link(TcpClient tcp)
            {
                Tcp = tcp;
                Stream = tcp.GetStream();
            }

            internal void Send(ArgMap message)
            {
                var buf = new MemoryStream();
                lock (sendCoder) {
                    sendCoder.Encode(buf, message);
                    try {
                        Stream.Write(Magic, 0, Magic.Length);
                        buf.WriteTo(Stream);
                        Stream.Flush();
                    } catch (Exception) {
                        Tcp.Close();   // the reading thread sees the link drop and cleans up
                    }
                }
            }

            internal ArgMap Receive()
            {
                if (batch.Count == 0) {
                    int skip = AfterL ? 1 : 0;
                    AfterL = false;
                    byte[] head = new byte[Magic.Length - skip];
                    Stream.ReadExactly(head, 0, head.Length);
                    if (!head.AsSpan().SequenceEqual(Magic.AsSpan(skip)))
                        throw new IOException("bad frame header");
                    object o = recvCoder.Decode(Stream);
                    if (o is ArgList list) {
                        foreach (object m in list) batch.Enqueue((ArgMap)m);
                    } else {
                        batch.Enqueue((ArgMap)o);
                    }
                }
                return batch.Dequeue();
            }
        }

        static void Serve(Link link)
        {
            lock (gate) links.Add(link);
            try {
                int sec = link.Stream.ReadByte();
                if (sec == 's') {
                    var ssl = new SslStream(link.Stream, false);
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, false);
                    link.Stream = ssl;
                } else if (sec == 'L') {
                    link.AfterL = true;
                } else if (sec != 'l') {
                    return;
                }
                if (sec != 'L' && !Authenticate(link))
                    return;
                while (true) {
                    ArgMap m = link.Receive();
                    lock (gate) Handle(link, m);
                }
            } catch (Exception ex) {
                if (!(ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException))
                    Console.WriteLine("link " + link.Id + ": " + ex.Message);
            } finally {
                link.Tcp.Close();
                lock (gate) Drop(link);
            }
        }

        /// <summary>
        /// The auth phase: {"Value":{}} for plain (nothing is answered), or SCRAM-SHA-1 carried as map fields.
        /// </summary>
        static bool Authenticate(Link link)
        {
            ArgMap c1 = link.Receive().GetArgMap("Value") ?? new ArgMap();
            if (c1.GetString("authType", "n") != "s")
                return true;
            string user = c1.GetString("n"), rc1 = c1.GetString("r");
            byte[][] u;
            if (user == null || !users.TryGetValue(user, out u)) {
                AuthReply(link, "e", "No such user");
                return false;
            }
            string r = rc1 + Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            string salt = Convert.ToBase64String(u[0]);
            var s1 = new ArgMap();
            s1["r"] = r;
            s1["s"] = salt;
            s1["i"] = Iterations;
            link.Send(Wrap("Value", s1));

            ArgMap c2 = link.Receive().GetArgMap("Value") ?? new ArgMap();
            string authMessage = "n=" + user + ",r=" + rc1 + ",r=" + r + ",s=" + salt + ",i=" + Iterations + ",c=biws,r=" + r;
            byte[] clientKey = HMACSHA1.HashData(u[1], Encoding.UTF8.GetBytes("Client Key"));
            byte[] clientSig = HMACSHA1.HashData(SHA1.HashData(clientKey), Encoding.UTF8.GetBytes(authMessage));
            for (int i = 0; i < clientKey.Length; i++)
                clientKey[i] ^= clientSig[i];
            if (r != c2.GetString("r") || Convert.ToBase64String(clientKey) != c2.GetString("p")) {
                AuthReply(link, "e", "Authentication failed");
                return false;
            }
            byte[] serverKey = HMACSHA1.HashData(u[1], Encoding.UTF8.GetBytes("Server Key"));
            AuthReply(link, "v", Convert.ToBase64String(HMACSHA1.HashData(serverKey, Encoding.UTF8.GetBytes(authMessage))));
            return true;
        }

        static void AuthReply(Link link, string key, string value)
        {
            link.Send(Wrap("Value", Wrap(key, value)));
        }

        static ArgMap Wrap(string key, object value)
        {
            var m = new ArgMap();
            m[key] = value;
            return m;
        }

        static void Handle(Link link, ArgMap m)
        {
            Destination d;
            try {
                d = new Destination(m.GetString("Dest"), nodeId);
            } catch (ArgumentException) {
                return;   // no destination the fabric can parse
            }
            ArgMap value = m.GetArgMap("Value") ?? new ArgMap();
            string host = d.DestinationNode, dest = d.FullPath;

            if (dest == "/m/connect" && host.Length == 0) {
                Connect(link, value);
            } else if (!link.Connected) {
                // nothing but the connect exchange before the link is up
            } else if (host.Length > 0) {
                Route(m, host, dest);
            } else if (dest == "/m/echo") {
                link.Send(Message("/m/echoReply", value));
            } else if (dest.StartsWith("/p/", StringComparison.Ordinal)) {
                foreach (Link l in links)
                    if (l != link && l.Connected && l.Subs.Contains(dest))
                        l.Send(m);
            } else if (dest.StartsWith("/i/", StringComparison.Ordinal)) {
                Service(link, m, d.ServiceName, value);
            }
        }

        static ArgMap Message(string dest, ArgMap value)
        {
            var m = Wrap("Dest", dest);
            m["Value"] = value;
            return m;
        }

        /// <summary>
        /// Forwards a message for host to its link, with the host taken off Dest; a host with no link gets
        /// the caller a "No registered node" error.
        /// </summary>
        static void Route(ArgMap m, string host, string dest)
        {
            Link target = links.FirstOrDefault(l => l.Connected && l.Id == host);
            if (target == null) {
                Reply(m, null, "No registered node: " + host, MessageErrorCode.NoSuchNode);
                return;
            }
            var copy = new ArgMap(m);
            copy["Dest"] = dest;
            target.Send(copy);
        }

        static void Reply(ArgMap call, ArgMap value, string error, MessageErrorCode code)
        {
            string from = call.GetString("From");
            if (from == null || !from.StartsWith("//", StringComparison.Ordinal))
                return;
            var d = new Destination(from);
            ArgMap reply = Message(from, value ?? new ArgMap());
            if (error != null) {
                reply["error"] = error;
                reply["errorCode"] = (int)code;
            }
            Route(reply, d.DestinationNode, d.FullPath);
        }

        /// <summary>
        /// The node's own services: only the &lt;agent&gt; directory service.
        /// </summary>
        static void Service(Link link, ArgMap m, string service, ArgMap value)
        {
            string opId = m.GetString("OpId");
            if (service != "<agent>") {
                Reply(m, null, "No registered service '" + service + "' at node " + nodeId, MessageErrorCode.NoSuchService);
            } else if (opId == "getPubTopic") {
                ArgMap ans = Wrap("topic", agentTopic.Substring(3));
                ans["from"] = nodeId;
                Reply(m, ans, null, 0);
            } else if (opId == "Register") {
                Reply(m, new ArgMap(), null, 0);
                Register(link, value);
            } else if (opId == "<echo>") {
                Reply(m, value, null, 0);
            } else {
                Reply(m, null, "Unknown <agent> opId: " + opId, MessageErrorCode.NoSuchService);
            }
        }

        static void Connect(Link link, ArgMap value)
        {
            ArgList add = value.GetArgList("addTopics") ?? new ArgList();
            foreach (object t in add)
                link.Subs.Add((string)t);
            foreach (object t in value.GetArgList("rmTopics") ?? new ArgList())
                link.Subs.Remove((string)t);
            if (!link.Connected) {
                link.Id = value.GetString("id");
                if (link.Id == null) {
                    link.Tcp.Close();
                    return;
                }
                link.Connected = true;
                Console.WriteLine("connected " + link.Id + " (" + value.GetString("appName") + ")");
            }
            Sync();
            if (add.Contains(agentTopic)) {
                var all = new ArgMap();
                foreach (var kv in directory) {
                    ArgMap upd = Wrap("add", new ArgMap((ArgMap)kv.Value));
                    upd["remove"] = new ArgMap();
                    all[kv.Key] = upd;
                }
                link.Send(Message(agentTopic, Wrap("hostIdMap", all)));
            }
        }

        /// <summary>
        /// Sends each link the hosts and topics it is missing or that went away: the other links' ids and
        /// subscriptions. A link's first connect reply carries the id and the full lists.
        /// </summary>
        static void Sync()
        {
            foreach (Link l in links) {
                if (!l.Connected)
                    continue;
                var hosts = new HashSet<string> { nodeId };
                var topics = new HashSet<string>();
                foreach (Link o in links) {
                    if (o == l || !o.Connected)
                        continue;
                    if (o.Id != l.Id)
                        hosts.Add(o.Id);
                    topics.UnionWith(o.Subs);
                }
                topics.Remove(agentTopic);
                var v = new ArgMap();
                bool first = l.SentHosts.Count == 0;
                Diff(v, "Hosts", l.SentHosts, hosts);
                Diff(v, "Topics", l.SentTopics, topics);
                if (first || v.Count > 0) {
                    v["id"] = nodeId;
                    v["appName"] = "node";
                    l.Send(Message("/m/connect", v));
                }
            }
        }

        static void Diff(ArgMap v, string name, HashSet<string> sent, HashSet<string> wanted)
        {
            var add = new ArgList();
            var rm = new ArgList();
            foreach (string s in wanted.Except(sent)) add.Add(s);
            foreach (string s in sent.Except(wanted)) rm.Add(s);
            if (add.Count > 0) v["add" + name] = add;
            if (rm.Count > 0) v["rm" + name] = rm;
            sent.Clear();
            sent.UnionWith(wanted);
        }

        /// <summary>
        /// Register from a client's DirectoryAgent: stores its services per host, then publishes the
        /// changes on the agent topic. Updates are incremental (add/remove): the client clears the
        /// "remove" map of a replaceAll update in place, which its read-only payload refuses.
        /// </summary>
        static void Register(Link link, ArgMap value)
        {
            ArgMap hostIdMap = value.GetArgMap("hostIdMap") ?? new ArgMap();
            var changes = new ArgMap();
            string from = value.GetString("from");
            bool initial = value.GetBool("initial");
            if (initial && from != null && !hostIdMap.ContainsKey(from))
                changes[from] = SetHost(from, new ArgMap());
            foreach (string host in hostIdMap.Keys) {
                ArgMap upd = hostIdMap.GetArgMap(host) ?? new ArgMap();
                ArgMap state;
                if (initial || upd.GetBool("replaceAll") || !directory.TryGetValue(host, out state))
                    state = new ArgMap();
                else
                    state = new ArgMap(state);
                foreach (string svc in (upd.GetArgMap("remove") ?? new ArgMap()).Keys)
                    state.Remove(svc);
                foreach (var kv in upd.GetArgMap("add") ?? new ArgMap())
                    state[kv.Key] = kv.Value;
                changes[host] = SetHost(host, state);
                link.DirHosts.Add(host);
            }
            PublishDirectory(changes);
        }

        /// <summary>
        /// Makes state the host's services and returns the update that tells a client so.
        /// </summary>
        static ArgMap SetHost(string host, ArgMap state)
        {
            ArgMap cur, removed = new ArgMap();
            if (directory.TryGetValue(host, out cur))
                foreach (var kv in cur)
                    if (!state.ContainsKey(kv.Key))
                        removed[kv.Key] = kv.Value;
            if (state.Count > 0)
                directory[host] = state;
            else
                directory.Remove(host);
            ArgMap upd = Wrap("add", new ArgMap(state));
            upd["remove"] = removed;
            return upd;
        }

        static void PublishDirectory(ArgMap changes)
        {
            if (changes.Count == 0)
                return;
            ArgMap pub = Message(agentTopic, Wrap("hostIdMap", changes));
            foreach (Link l in links)
                if (l.Connected && l.Subs.Contains(agentTopic))
                    l.Send(pub);
        }

        /// <summary>
        /// A dropped link takes its id, subscriptions and services with it.
        /// </summary>
        static void Drop(Link link)
        {
            links.Remove(link);
            if (!link.Connected)
                return;
            Console.WriteLine("disconnected " + link.Id);
            Sync();
            var changes = new ArgMap();
            foreach (string host in link.DirHosts)
                if (!links.Any(l => l.Connected && l.Id == host))
                    changes[host] = SetHost(host, new ArgMap());
            PublishDirectory(changes);
        }
    }
}
