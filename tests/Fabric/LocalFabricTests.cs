/*
 * Tests the in-process CommunicationManager singleton with no remote node. It covers local and
 * normal publish and subscribe with topic normalization, and service calls through CallWait and
 * Call. It checks how handler errors, missing services or nodes and duplicate names reach the
 * caller. It also covers agent Register updates seen through the CommunicationDirectory, timeouts,
 * Dispose answering calls that are still waiting, and an MService that runs its handler on its own
 * worker. Because the manager is shared across the process, tests remove the services and
 * subscribers they add.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    public class LocalFabricTests
    {
        /// <summary>
        /// There is one manager per process, and every test here uses it.
        /// </summary>
        private static readonly ICommunicationManager cm = CommunicationManager.Instance;

        [Fact]
        public void LocalPublishReachesSubscriberUntilRemoved()
        {
            var got = new List<string>();
            SubscriberCallback cb = (topic, payload) => got.Add(topic + "=" + payload.GetInt("n", -1));
            cm.AddLocalSubscriber("local/t1", cb);
            cm.PublishLocal("local/t1", new ArgMap { { "n", 1 } });
            // After removal the second publish reaches nobody, so got has no n=2.
            cm.RemoveLocalSubscriber("local/t1", cb);
            cm.PublishLocal("local/t1", new ArgMap { { "n", 2 } });
            cm.AddLocalSubscriber("probe/x", cb);
            // The leading slash is dropped, so /probe/x reaches the subscriber of probe/x, and the
            // callback sees probe/x as its topic.
            cm.PublishLocal("/probe/x", new ArgMap { { "n", 3 } });
            cm.RemoveLocalSubscriber("probe/x", cb);
            Assert.Equal(new[] { "local/t1=1", "probe/x=3" }, got);
        }

        [Fact]
        public void ServiceAnswersCallWait()
        {
            // ServiceNoWaitCallback returns nothing; the answer is sent through ResponseCallback.
            ServiceNoWaitCallback svc = p => p.ResponseCallback(new ArgMap { { "sum", p.Payload.GetInt("a", 0) + 1 } });
            cm.AddService("adder", svc, null);
            try {
                // An empty node name reaches the local service.
                ArgMap res = cm.CallWait("", "adder", "add", new ArgMap { { "a", 41 } }, 5000);
                Assert.Equal(42, res.GetInt("sum", 0));
            } finally {
                cm.RemoveService("adder", svc);
            }
        }
        [Fact]
        public void PublishReachesSubscribersOfTheNormalizedTopicUntilRemoved()
        {
            var got = new List<string>();
            // a also records IsReadOnly, which shows the payload is read-only while handlers run.
            SubscriberCallback a = (topic, payload) => got.Add("a:" + topic + "=" + payload.GetInt("n") + payload.IsReadOnly);
            SubscriberCallback b = (topic, payload) => got.Add("b:" + payload.GetInt("n"));
            cm.AddSubscriber("pub/t2", a);
            // A subscription under /p/ followed by the topic receives the same publishes as the
            // plain topic.
            cm.AddSubscriber("/p/pub/t2", b);
            cm.Publish("pub/t2", new ArgMap { { "n", 1 } });
            cm.RemoveSubscriber("pub/t2", a);
            // /pub/t2 normalizes to pub/t2, so b still gets n=2 after a was removed.
            cm.Publish("/pub/t2", new ArgMap { { "n", 2 } });
            cm.RemoveSubscriber("/p/pub/t2", b);
            var last = new ArgMap { { "n", 3 } };
            // No subscriber is left, so neither callback records n=3.
            cm.Publish("pub/t2", last);
            Assert.Equal(new[] { "a:pub/t2=1True", "b:1", "b:2" }, got);
            last["n"] = 4;   // read-only only while handlers run
        }

        [Fact]
        public void CallDeliversResultToSuccessCallbackAndOnlyOneAnswer()
        {
            Exception second = null;
            int calls = 0;
            ServiceNoWaitCallback svc = p => {
                calls++;
                p.ResponseCallback(new ArgMap { { "op", p.OperationId }, { "svc", p.ServiceName } });
                // A second answer to the same call throws InvalidOperationException, which is
                // caught here and checked later.
                try { p.ResponseCallback(new ArgMap()); } catch (Exception e) { second = e; }
            };
            cm.AddService("namer", svc, null);
            try {
                cm.Call("", "namer", "fire", null);   // no callbacks: the answer is dropped
                // calls is already 1 when Call returns, so the local call ran the handler before
                // returning.
                Assert.Equal(1, calls);
                ArgMap res = null;
                string err = null;
                var done = new ManualResetEventSlim();
                // Either callback sets done, and which of res and err is set shows which one ran.
                cm.Call("", "namer", "who", null, r => { res = r; done.Set(); }, e => { err = e; done.Set(); }, TimeSpan.FromSeconds(5));
                Assert.True(done.Wait(5000));
                Assert.Null(err);
                Assert.Equal("who", res.GetString("op"));
                Assert.Equal("namer", res.GetString("svc"));
                Assert.IsType<InvalidOperationException>(second);
                // The local node id and the <service> node both reach the local service, as the
                // empty name does.
                foreach (string node in new[] { cm.LocalNodeId, "<service>" })
                    Assert.Equal("namer", cm.CallWait(node, "namer", "who", null, 5000).GetString("svc"));
            } finally {
                cm.RemoveService("namer", svc);
            }
        }

        [Theory]
        [InlineData("msg", MessageErrorCode.ServiceHandlerException, "bad input")]
        [InlineData("err", MessageErrorCode.NoSuchNode, "gone")]
        [InlineData("throw", MessageErrorCode.ServiceHandlerException, "boom")]
        [InlineData("nested", MessageErrorCode.ServiceHandlerException, "from service or subscriber handler")]
        public void ServiceErrorsReachTheCaller(string op, MessageErrorCode code, string text)
        {
            // Each operation fails in a different way: an error text in ResponseCallback,
            // ResponseError with its own code, a thrown exception, or a nested CallWait made
            // inside the handler. The text, thrown and nested cases all report
            // ServiceHandlerException with their message, while ResponseError keeps NoSuchNode.
            ServiceNoWaitCallback svc = p => {
                switch (p.OperationId) {
                case "msg": p.ResponseCallback(null, "bad input"); break;
                case "err": p.ResponseError(new MessageException("gone", MessageErrorCode.NoSuchNode)); break;
                case "throw": throw new ArgumentException("boom");
                default: cm.CallWait("", "failer", "msg", null, 1000); break;
                }
            };
            cm.AddService("failer", svc, null);
            try {
                var ex = Assert.Throws<MessageException>(() => cm.CallWait("", "failer", op, new ArgMap(), 5000));
                Assert.Equal(code, ex.MessageErrorCode);
                Assert.Contains(text, ex.Message);
            } finally {
                cm.RemoveService("failer", svc);
            }
        }

        [Fact]
        public void CallsThatCannotBeDeliveredAnswerWithAnError()
        {
            // A missing local service throws, with its name in the message.
            var noService = Assert.Throws<MessageException>(() => cm.CallWait("", "nosuch", "op", null, 5000));
            Assert.Contains("No registered service 'nosuch'", noService.Message);

            string err = null;
            var done = new ManualResetEventSlim();
            // An unknown node is answered through the error callback instead of being thrown.
            cm.Call("ghost-node", "svc", "op", null, r => done.Set(), e => { err = e; done.Set(); }, 5000);
            Assert.True(done.Wait(5000));
            Assert.Contains("No registered node: ghost-node", err);

            ServiceNoWaitCallback svc = p => p.ResponseCallback(null);
            // A service name with a slash is rejected.
            Assert.Throws<ArgumentException>(() => cm.AddService("bad/name", svc, null));
            cm.AddService("dup", svc, null);
            // Registering a name twice throws. After one removal the name is gone and calls to it
            // fail.
            Assert.Throws<ArgumentException>(() => cm.AddService("dup", svc, null));
            cm.RemoveService("dup", svc);
            Assert.Throws<MessageException>(() => cm.CallWait("", "dup", "op", null, 5000));
        }

        [Fact]
        public void AgentRegisterUpdatesTheDirectoryAndFindByRegexKeepsToTheHost()
        {
            const string host = "0123456789ABCDEF0123456789ABCDEE";   // a child node
            // Builds the hostIdMap entry for host from key/value pairs and sends it to the
            // Register operation of the <agent> service.
            ArgMap Register(params object[] update) {
                var hostUpdate = new ArgMap();
                for (int i = 0; i < update.Length; i += 2)
                    hostUpdate[(string)update[i]] = update[i + 1];
                return cm.CallWait("", "<agent>", "Register", new ArgMap { { "hostIdMap", new ArgMap { { host, hostUpdate } } } }, 10000);
            }
            ArgMap Svcs(params string[] names) {
                var m = new ArgMap();
                foreach (string n in names)
                    m[n] = new ArgMap { { "name", n }, { "hostId", host } };
                return m;
            }
            // Counts services whose name matches exactly, searched under hostId. The asserts show
            // an empty hostId finds the host's services while the local node id does not.
            int Found(string hostId, string name) => CommunicationDirectory.GetInstance(cm).FindByRegex(hostId, "^" + name + "$", "service").Count;

            Register("add", Svcs("regA", "regB"));
            Assert.Equal(1, Found(host, "regA"));
            Assert.Equal(0, Found(cm.LocalNodeId, "regA"));
            // replaceAll with only regA drops regB, and the call answers with an empty map.
            Assert.Empty(Register("replaceAll", true, "add", Svcs("regA")));
            Assert.Equal(0, Found("", "regB"));
            Register("add", Svcs("regB"));
            Assert.Equal(1, Found("", "regB"));
            // replaceAll with an empty add removes both of the host's services.
            Register("replaceAll", true, "add", new ArgMap());
            Assert.Equal(0, Found("", "regA") + Found("", "regB"));
        }

        [Fact]
        public void CallWaitTimesOutWhenServiceNeverAnswers()
        {
            ServiceNoWaitCallback svc = p => { };
            cm.AddService("silent", svc, null);
            try {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // With a 100 ms timeout the error must be Timeout and must come between 100 ms and
                // 3 s.
                var ex = Assert.Throws<MessageException>(() => cm.CallWait("", "silent", "op", null, 100));
                Assert.Equal(MessageErrorCode.Timeout, ex.MessageErrorCode);
                Assert.InRange(watch.ElapsedMilliseconds, 100, 3000);
            } finally {
                cm.RemoveService("silent", svc);
            }
        }

        [Fact]
        public void DisposeAnswersCallsStillWaitingWithAnError()
        {
            // A second manager, as CreateWithFixedId makes (and disposes) when two threads race.
            var second = (CommunicationManager)Activator.CreateInstance(typeof(CommunicationManager),
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { "second" }, null);
            second.AddService("silent", p => { }, null);
            MessageException error = null;
            var caller = new Thread(() => {
                try {
                    second.CallWait("", "silent", "op", null, 60000);
                } catch (MessageException e) {
                    error = e;
                }
            });
            caller.Start();
            // The pause lets the caller start waiting before Dispose. The 60-second call timeout
            // cannot end the wait within the 5-second join, so Dispose must end it.
            Thread.Sleep(300);
            second.Dispose();
            Assert.True(caller.Join(5000));
            // Dispose ends the waiting call with Disconnected.
            Assert.Equal(MessageErrorCode.Disconnected, error.MessageErrorCode);
        }

        [Fact]
        public void MServiceServesRequestsOnItsWorkerUntilClosed()
        {
            int caller = Thread.CurrentThread.ManagedThreadId;
            // Calls reach this service as msvc, the name given in its ArgMap.
            var svc = new MService("ignored", new ArgMap { { "name", "msvc" } }, cm) {
                ServiceCalledCallback = p => {
                    if (p.OperationId == "fail")
                        throw new InvalidOperationException("boom");
                    // other reports whether the handler ran on a different thread from the test.
                    p.ResponseCallback(new ArgMap { { "x2", p.Payload.GetInt("x") * 2 }, { "other", Thread.CurrentThread.ManagedThreadId != caller } });
                }
            };
            svc.Start();
            try {
                ArgMap res = cm.CallWait("", "msvc", "double", new ArgMap { { "x", 21 } }, 5000);
                Assert.Equal(42, res.GetInt("x2"));
                Assert.True(res.GetBool("other"));
                // The callback never returns x, so the x that comes back from <echo> is the
                // payload returned as it was sent.
                Assert.Equal(7, cm.CallWait("", "msvc", "<echo>", new ArgMap { { "x", 7 } }, 5000).GetInt("x"));
                var ex = Assert.Throws<MessageException>(() => cm.CallWait("", "msvc", "fail", null, 5000));
                // An exception in the callback reaches the caller as text naming the service, the
                // operation and the message.
                Assert.Contains("Exception in msvc(fail):boom", ex.Message);
            } finally {
                svc.Close();
            }
            // After Close the service is gone and calls to it fail.
            Assert.Throws<MessageException>(() => cm.CallWait("", "msvc", "double", null, 5000));
        }
    }
}
