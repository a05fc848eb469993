using System;
using System.Collections.Generic;
using System.Threading;
using Keysight.CommunicationsFabric.Protocol;
using Xunit;

namespace Tests.Fabric
{
    public class LoggingTests
    {
        [Fact]
        public void LoggerPassesOnlyLevelsWithinTheGlobalThresholdToMessageLogged()
        {
            var got = new List<string>();
            EventHandler<LogMessageEventArgs> h = (s, e) => {
                // Other loggers raise the same global event, so events are filtered by name.
                if (e.LoggerName == "test-logger")
                    got.Add(e.LogLevel + ":" + e.Message + ":" + e.Exception?.Message);
            };
            // The threshold and the event are global, so both are restored in finally.
            int old = LogManager.LogLevelValue;
            LogManager.MessageLogged += h;
            try {
                LogManager.LogLevelValue = LogLevel.Warn.Value;
                Logger log = LogManager.GetLogger("test-logger");
                Assert.False(log.IsInfoEnabled);
                Assert.True(log.IsErrorEnabled);
                log.Info("i");
                log.Debug("d");
                log.Warn("w");
                log.Error("e", new InvalidOperationException("x"));
                log.Log(LogLevel.Fatal, "f");
                // With a Warn threshold only Warn, Error and Fatal pass. The exception text
                // appears only when one is given.
                Assert.Equal(new[] { "Warn:w:", "Error:e:x", "Fatal:f:" }, got);
                string named = null;
                // ??= keeps the first logger name seen.
                LogManager.MessageLogged += (s, e) => named ??= e.LoggerName;
                // Without a name, the logger takes the calling class's full name.
                LogManager.GetLogger().Error("own name");
                Assert.Equal(typeof(LoggingTests).FullName, named);
            } finally {
                LogManager.MessageLogged -= h;
                LogManager.LogLevelValue = old;
            }
        }

        [Theory]
        [InlineData("DEBUG", 5)]
        [InlineData("warn", 3)]
        [InlineData("bogus", 0)]
        public void LogLevelGetLevelIgnoresCaseAndGivesOffForUnknownNames(string name, int value)
        {
            // Names match case-insensitively: DEBUG is 5 and warn is 3. An unknown name gives 0.
            Assert.Equal(value, LogLevel.GetLevel(name).Value);
        }

        [Fact]
        public void TimeLogDumpsStampsOldestFirstAndWrapsAtItsSize()
        {
            // Holds the last 3 stamps.
            TimeLog log = TimeLog.GetInstance(3, "tl");
            log.Stamp("a");
            log.Stamp("b {0}-{1}", 1, 2);
            var lines = new List<string>();
            log.Dump(lines.Add);
            Assert.Equal(3, lines.Count);
            Assert.Equal("############# Time Log ##############", lines[0]);
            // Each line holds seconds to six places, the offset from the first stamp, then the
            // name in parentheses.
            Assert.Matches(@"^\d+\.\d{6} \+0\.000000 \(tl\) a$", lines[1]);
            Assert.Matches(@"^\d+\.\d{6} \+\d+\.\d{6} \(tl\) b 1-2$", lines[2]);

            log.Stamp("c");
            log.Stamp("d {0}", "x");
            log.Stamp("bad {5}", 1);
            lines.Clear();
            log.Dump(lines.Add);
            // Five stamps in a ring of three leave c, d and bad, plus the header.
            Assert.Equal(4, lines.Count);
            Assert.EndsWith("(tl) c", lines[1]);
            Assert.EndsWith("(tl) d x", lines[2]);
            // A bad format does not throw: the raw text is kept with a marker and no stamp.
            Assert.Equal("bad {5} (Exception formatting)", lines[3]);

            log.Clear();
            lines.Clear();
            log.Dump(lines.Add);
            // After Clear only the header remains.
            Assert.Single(lines);
        }

        [Fact]
        public void TaskWorkerRunsWorkInOrderPastFailuresAndQueuesUniqueWorkOnce()
        {
            var worker = new TaskWorker("test-worker");
            var order = new List<int>();
            var gate = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            int uniqueRuns = 0;
            Action unique = () => uniqueRuns++;

            // Blocks the worker so every later item is queued before any runs, which lets the
            // second AddUniqueWork see the first still waiting.
            worker.AddWork(() => gate.Wait(2000));
            for (int i = 0; i < 5; i++) {
                int n = i;
                worker.AddWork(() => { if (n == 2) throw new InvalidOperationException("x"); order.Add(n); });
            }
            worker.AddUniqueWork(unique);
            // Dropped, because the same delegate is already queued.
            worker.AddUniqueWork(unique);
            worker.AddWork(done.Set);
            gate.Set();
            Assert.True(done.Wait(5000));
            // Item 2 throws, and the items after it still run in order.
            Assert.Equal(new[] { 0, 1, 3, 4 }, order);
            Assert.Equal(1, uniqueRuns);
            Assert.True(worker.IsEmpty);
        }

        [Fact]
        public void MThreadPoolRunsQueuedWorkOnEnoughThreads()
        {
            // Three items meet at the barrier only if at least three pool threads run at once.
            var barrier = new Barrier(3);
            int met = 0;
            // A throwing item must not stop the pool.
            MThreadPool.QueueUserWorkItem(() => throw new InvalidOperationException("ignored"));
            for (int i = 0; i < 3; i++)
                MThreadPool.QueueUserWorkItem(() => { if (barrier.SignalAndWait(5000)) Interlocked.Increment(ref met); }, "pool-test");
            SpinWait.SpinUntil(() => Volatile.Read(ref met) == 3, 5000);
            Assert.Equal(3, met);
        }
    }
}
