using System;
using System.Collections.Generic;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    public class LocalFabricTests
    {
        private static readonly ICommunicationManager cm = CommunicationManager.Instance;

        [Fact]
        public void LocalPublishReachesSubscriberUntilRemoved()
        {
            var got = new List<string>();
            SubscriberCallback cb = (topic, payload) => got.Add(topic + "=" + payload.GetInt("n", -1));
            cm.AddLocalSubscriber("local/t1", cb);
            cm.PublishLocal("local/t1", new ArgMap { { "n", 1 } });
            cm.RemoveLocalSubscriber("local/t1", cb);
            cm.PublishLocal("local/t1", new ArgMap { { "n", 2 } });
            Assert.Equal(new[] { "local/t1=1" }, got);
        }

        [Fact]
        public void ServiceAnswersCallWait()
        {
            ServiceNoWaitCallback svc = p => p.ResponseCallback(new ArgMap { { "sum", p.Payload.GetInt("a", 0) + 1 } });
            cm.AddService("adder", svc, null);
            try {
                ArgMap res = cm.CallWait("", "adder", "add", new ArgMap { { "a", 41 } }, 5000);
                Assert.Equal(42, res.GetInt("sum", 0));
            } finally {
                cm.RemoveService("adder", svc);
            }
        }
    }
}
