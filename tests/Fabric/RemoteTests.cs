/*
 * End-to-end tests of the remote connection. Most tests build a RemoteRun, which starts the Node
 * program on a free loopback port. They connect this process as client A through RemoteConnection
 * and, where a second client is needed, start the example program as client B. Results are read
 * from B's output lines, from the statuses recorded for A and from callbacks on the shared
 * communication manager, polled with RemoteRun.WaitUntil because delivery across processes is
 * asynchronous. RemoteConnection and the manager are process-wide, so every run closes the
 * connection in Dispose, and node connect handlers are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    /// <summary>
    /// The fabric's remote jobs end to end: the stand-in node (stubs/Node), this process as client A and
    /// the example program as client B.
    /// </summary>
    public class RemoteTests
    {
        /// <summary>
        /// This is the same process-wide manager that RemoteRun passes to
        /// RemoteConnection.Establish, so subscribers and services added through it are what client
        /// A offers the node.
        /// </summary>
        static readonly ICommunicationManager cm = RemoteRun.Cm;

        /// <summary>
        /// Builds a one-entry ArgMap; nesting calls gives nested maps, as in the authenticator
        /// test's Value map holding an authType map.
        /// </summary>
        static ArgMap Map(string key, object value)
        {
            return new ArgMap { { key, value } };
        }

        /// <summary>
        /// Each row is one security mode. Only the "s" row sets an auth type, and then it sends the
        /// user and password the Node program was started with.
        /// </summary>
        [Theory]
        [InlineData("l", null)]
        [InlineData("L", null)]
        [InlineData("s", "s")]
        public void ConnectsAndClosesInEachSecurityMode(string securityType, string authType)
        {
            using (var run = new RemoteRun()) {
                var options = Map("securityType", securityType);
                if (authType != null) {
                    options["authType"] = authType;
                    options["user"] = "alice";
                    options["pw"] = "secret";
                }
                run.Establish(run.Url.Substring("tcp://".Length), options);   // host:port, no prefix
                RemoteConnection.WaitForConnected(15000);
                // Polls the list filled by the handler Establish added, under the same lock that
                // handler takes, until a Connected status appears.
                Assert.True(RemoteRun.WaitUntil(() => { lock (run.Statuses) return run.Statuses.Any(e => e.Status == ConnectionStatus.Connected); }));
                var told = new List<ConnectionStatus>();
                // Adding and at once removing a handler shows that the event tells a new handler
                // the current status synchronously: told ends with exactly one Connected although
                // no status changed.
                EventHandler<ConnectionStatusEventArgs> late = (s, e) => told.Add(e.Status);
                RemoteConnection.OnConnectionStatusChanged += late;   // told the current status at once
                RemoteConnection.OnConnectionStatusChanged -= late;
                Assert.Equal(new[] { ConnectionStatus.Connected }, told);
                RemoteConnection.Close();
                // Establish cleared the list after subscribing, so the replayed status is not in
                // it; the first two entries must be Connecting then Connected, the last Closed,
                // and any in between are unchecked.
                var seen = run.Statuses.Select(e => e.Status).ToList();
                Assert.Equal(new[] { ConnectionStatus.Connecting, ConnectionStatus.Connected }, seen.Take(2));
                Assert.Equal(ConnectionStatus.Closed, seen.Last());
            }
        }

        /// <summary>The lower link and the upper notifier of a server-side authenticator, in one.</summary>
        sealed class AuthEnds : ICommunicationIO, ICommunicationNotifier
        {
            /// <summary>
            /// Set by Close and OnConnectionEstablished, the only two calls the test inspects; the
            /// other members ignore their input.
            /// </summary>
            public bool Closed, Established;
            public void Init(ArgMap ioParameters, ICommunicationNotifier notifier) { }
            public void SendMessage(ArgMap message) { }
            public void Close() { Closed = true; }
            public void OnConnectionEstablished(ICommunicationIO io, ArgMap connectionParameters) { Established = true; }
            public void OnConnectionDisconnect(DisconnectError errCode, string reason) { }
            public void OnMessageReceived(ArgMap message) { }
        }

        /// <summary>
        /// The empty string, "S" and "n" are each an auth type other than the "s" that the server
        /// is told to allow.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("S")]
        [InlineData("n")]
        public void ServerThatAllowsOnlyScramRefusesOtherAuthTypes(string authType)
        {
            var ends = new AuthEnds();
            // ends serves as the authenticator's lower link and, through Init, as its notifier
            // above, so one object records what the authenticator does on both sides.
            ICommunicationIO server = new CommunicationIOAuthenticator(false, ends);
            server.Init(Map("allowedAuthType", "s"), ends);
            ((ICommunicationNotifier)server).OnMessageReceived(Map("Value", Map("authType", authType)));
            // A refused auth type must close the lower link without ever reporting an established
            // connection upward.
            Assert.True(ends.Closed);
            Assert.False(ends.Established);
        }

        [Fact]
        public void WrongPasswordClosesAndMissingNodeTimesOut()
        {
            using (var run = new RemoteRun()) {
                // A wrong password for the node's one configured user must end in a Closed status
                // whose error code is AuthenticationFailed.
                run.Establish(run.Url, new ArgMap { { "authType", "s" }, { "user", "alice" }, { "pw", "wrong" } });
                Assert.True(RemoteRun.WaitUntil(() => { lock (run.Statuses) return run.Statuses.Any(e => e.Status == ConnectionStatus.Closed); }));
                Assert.Equal(DisconnectError.AuthenticationFailed, run.Statuses.Last().ErrorCode);
                RemoteConnection.Close();

                // FreePort stops its listener before returning, so nothing answers on this port
                // and WaitForConnected must give up with a TimeoutException after 1.5 s.
                run.Establish("tcp://127.0.0.1:" + RemoteRun.FreePort(), null);
                Assert.Throws<TimeoutException>(() => RemoteConnection.WaitForConnected(1500));
            }
        }

        [Fact]
        public void PublishReachesSubscriberUntilRemoved()
        {
            using (var run = new RemoteRun()) {
                run.Connect();
                var got = new List<int>();
                // Records the n field of each payload; the example keeps publishing, so got can
                // gain several entries.
                SubscriberCallback cb = (topic, payload) => { lock (got) got.Add(payload.GetInt("n")); };
                cm.AddSubscriber("remote/t", cb);
                // The example starts only after the subscription exists; out _ drops its node id,
                // which this test does not use.
                run.Example(out _, "publish", "remote/t", "{\"n\":7}");
                Assert.True(RemoteRun.WaitUntil(() => { lock (got) return got.Count > 0; }));
                Assert.Equal(7, got[0]);

                cm.RemoveSubscriber("remote/t", cb);
                // Cleared under the lock because cb may be adding an entry at the same moment.
                lock (got)
                    got.Clear();
                // 1500 ms spans about three of those publishes, and none may reach cb after
                // RemoveSubscriber.
                Thread.Sleep(1500);   // the example publishes every 500 ms
                Assert.Empty(got);
            }
        }

        [Fact]
        public void CallsReachServiceByNodeIdAndThroughDirectory()
        {
            using (var run = new RemoteRun()) {
                run.Connect();
                var joined = new List<string>();
                // The connect handler tells when the node has announced B to A, so no call below
                // is made before B can be addressed.
                DestinationChangedCallback onJoin = (node, causedBy) => { lock (joined) joined.Add(node); };
                cm.AddNodeConnectHandler(onJoin);
                try {
                    string b;
                    run.Example(out b, "serve", "svc");
                    Assert.True(RemoteRun.WaitUntil(() => { lock (joined) return joined.Contains(b); }));

                    // Addressed by B's node id; the serve example returns the call's arguments
                    // under "got".
                    ArgMap answer = cm.CallWait(b, "svc", "op", Map("q", "hello"), 10000);
                    Assert.Equal("hello", answer.GetArgMap("got").GetString("q"));
                    // "<service>" leaves the choice of host to the directory; the expected answer
                    // text carries B's node id.
                    answer = cm.CallWait("<service>", "svc", "op", Map("q", "dir"), 10000);
                    Assert.Equal("svc at " + b, answer.GetString("answer"));

                    // A failing operation comes back as a MessageException carrying
                    // ServiceHandlerException rather than as a timeout.
                    var ex = Assert.Throws<MessageException>(() => cm.CallWait(b, "svc", "fail", new ArgMap(), 10000));
                    Assert.Equal(MessageErrorCode.ServiceHandlerException, ex.MessageErrorCode);
                    // An id of the usual form that no node holds fails with NoSuchNode, and the
                    // message text is checked too.
                    ex = Assert.Throws<MessageException>(() => cm.CallWait("0123456789ABCDEF0123456789ABCDEF", "svc", "op", new ArgMap(), 10000));
                    Assert.Equal(MessageErrorCode.NoSuchNode, ex.MessageErrorCode);
                    Assert.Contains("No registered node", ex.Message);
                } finally {
                    // The manager outlives the run, so a handler left here would keep receiving
                    // events in later tests.
                    cm.RemoveNodeConnectHandler(onJoin);
                }
            }
        }

        [Fact]
        public void NodeEventsAndDirectoryFollowOtherClient()
        {
            using (var run = new RemoteRun()) {
                run.Connect();
                var joined = new List<string>();
                var left = new List<string>();
                int changes = 0;
                DestinationChangedCallback onJoin = (node, causedBy) => { lock (joined) joined.Add(node); };
                DestinationChangedCallback onLeave = (node, causedBy) => { lock (left) left.Add(node); };
                // Interlocked keeps the count right if events arrive on threads other than the
                // test's.
                EventHandler<NodeConnectionEventArgs> onChange = (s, e) => Interlocked.Increment(ref changes);
                cm.AddNodeConnectHandler(onJoin);
                ((CommunicationManager)cm).NodeConnectionChanged += onChange;
                try {
                    string b;
                    Proc example = run.Example(out b, "serve", "dirsvc");
                    Assert.True(RemoteRun.WaitUntil(() => { lock (joined) return joined.Contains(b); }));
                    // Keyed to B's id, so it can only be added once that id is known and B has
                    // joined.
                    cm.AddNodeDisconnectHandler(b, onLeave);
                    var directory = CommunicationDirectory.GetInstance(cm);
                    // The anchored regex matches the name dirsvc exactly; polling continues until
                    // such a service reports B as its hostId.
                    Assert.True(RemoteRun.WaitUntil(() =>
                        directory.FindByRegex("", "^dirsvc$", "service").Cast<ArgMap>().Any(s => s.GetString("hostId") == b)));
                    // The count at join is kept so the leave can be shown to raise at least one
                    // more change.
                    int changesWhenJoined = changes;
                    Assert.True(changesWhenJoined > 0);

                    // Disposing the Proc kills B's process; A must then get B's id in the
                    // disconnect handler and see the change count grow.
                    example.Dispose();
                    Assert.True(RemoteRun.WaitUntil(() => { lock (left) return left.Contains(b); }));
                    Assert.True(changes > changesWhenJoined);
                } finally {
                    cm.RemoveNodeConnectHandler(onJoin);
                    ((CommunicationManager)cm).NodeConnectionChanged -= onChange;
                }
            }
        }

        [Fact]
        public void LoginTokenConnectsThroughKfJson()
        {
            using (var run = new RemoteRun()) {
                // No url is given: A has only a login token and a kfJsonSvrUrl pointing at the
                // Node program's KfJson port.
                run.Establish(null, new ArgMap {
                    { "logintoken", "alice" },
                    { "kfJsonSvrUrl", "http://127.0.0.1:" + run.KfPort + "/kf.json?loginToken=alice" } });
                RemoteConnection.WaitForConnected(15000);
                string b;
                run.Example(out b, "serve", "svc");
                // No connect handler is used here; a call that returns an answer is itself the
                // sign that A knows B.
                Assert.True(RemoteRun.WaitUntil(() => {
                    try {
                        return cm.CallWait(b, "svc", "op", new ArgMap(), 10000) != null;
                    } catch (MessageException) {
                        return false;   // until the node has told A of B
                    }
                }));
            }
        }
    }
}
