using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Helpers shared by the fabric: monotonic times, waits, stream reads, TCP connects, topic
    /// names, deep comparison and the kf.json fetch of the mlink: flow.
    /// </summary>
    public static class CommunicationUtilities
    {
        /// <summary>
        /// Counts the messages that pass a handler, by message type.
        /// </summary>
        internal class MessageCounter
        {
            private readonly long[] counts = new long[Enum.GetValues(typeof(MessageType)).Length];

            internal void IncrementCount(RawMessage message)
            {
                Interlocked.Increment(ref counts[(int)message.MessageType]);
            }

            public ArgMap ToArgMap()
            {
                var map = new ArgMap();
                foreach (MessageType type in Enum.GetValues(typeof(MessageType)))
                    map[type.ToString()] = Interlocked.Read(ref counts[(int)type]);
                return map;
            }
        }

        /// <summary>Milliseconds on the system's monotonic clock, for relative times only.</summary>
        public static long GetRelativeTimeMilliseconds()
        {
            return GetRelativeTimeTicks() / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>100-ns ticks on the system's monotonic clock, for relative times only.</summary>
        public static long GetRelativeTimeTicks()
        {
            return (long)(Stopwatch.GetTimestamp() * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency));
        }

        public static bool WaitOne(WaitHandle handle, long timeoutMs)
        {
            return handle.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, timeoutMs)));
        }

        public static void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        public static string GetHostName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// Connects to "host:port" (split at the last colon), failing after timeoutSeconds.
        /// </summary>
        public static TcpClient TcpConnect(string url, int timeoutSeconds)
        {
            int colon = url.LastIndexOf(':');
            string host = url.Substring(0, colon).Trim('[', ']');
            int port = int.Parse(url.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture);
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                    throw new TimeoutException("Timed out connecting to " + url);
            }
            catch (AggregateException ex)
            {
                client.Close();
                throw ex.InnerException;
            }
            catch
            {
                client.Close();
                throw;
            }
            return client;
        }

        /// <summary>Reads exactly count bytes, or throws EndOfStreamException.</summary>
        public static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        public static byte[] ReadAllBytes(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static bool ByteArrayEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            return a.AsSpan().SequenceEqual(b);
        }

        public static bool IsNumericType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Normalizes a topic the way topic handlers are keyed: "temp" becomes "/p/temp", "/x/y"
        /// becomes "/p/x/y", and names under "/m/" or "/p/" stay as they are.
        /// </summary>
        public static string FixTopic(string topic)
        {
            if (topic[0] != '/')
                topic = "/p/" + topic;
            if (!topic.StartsWith("/p/") && !topic.StartsWith("/m/"))
                topic = "/p" + topic;
            return topic;
        }

        /// <summary>
        /// Value equality: maps (ArgMap or IDictionary) and lists compare element by element,
        /// everything else with Equals.
        /// </summary>
        public static bool DeepEquals(ArgMap a, object b)
        {
            return DeepEqualsObj(a, b);
        }

        private static bool DeepEqualsObj(object a, object b)
        {
            if (a == null || b == null)
                return a == b;
            if (a is IDictionary da && b is IDictionary db)
            {
                if (da.Count != db.Count)
                    return false;
                foreach (DictionaryEntry e in da)
                {
                    if (!db.Contains(e.Key) || !DeepEqualsObj(e.Value, db[e.Key]))
                        return false;
                }
                return true;
            }
            if (a is IList la && b is IList lb)
            {
                if (la.Count != lb.Count)
                    return false;
                for (int i = 0; i < la.Count; i++)
                {
                    if (!DeepEqualsObj(la[i], lb[i]))
                        return false;
                }
                return true;
            }
            return a.Equals(b);
        }

        /// <summary>
        /// Fetches the kf.json of the mlink: flow. A refused login (401/403) is an
        /// authentication failure; any other failure means the host could not be used.
        /// </summary>
        internal static ArgMap GetKfJsonExc(string url)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                using (var response = http.GetAsync(url).Result)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        throw new KfJsonException { IsAuthenticationFailure = true };
                    response.EnsureSuccessStatusCode();
                    return (ArgMap)Json.DecodeToMap(response.Content.ReadAsStringAsync().Result);
                }
            }
            catch (KfJsonException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new KfJsonException();
            }
        }
    }
}
