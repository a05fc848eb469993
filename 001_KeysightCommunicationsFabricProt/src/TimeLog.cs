using System;
using System.Diagnostics;
using System.Globalization;

namespace Keysight.CommunicationsFabric.Protocol {
    /// <summary>
    ///   Time logging class suitable for troubleshooting real-time behavior in a running system.
    ///   Internally, it keeps a log of timestamped messages that has the same semantics as a
    ///   direct write to Console.Out.WriteLine, but without using any kind of lock. The outcome is
    ///   a ~100x performance gain. The timestamps have a resolution of ~100 ns. Entering a
    ///   timestamp entry typically takes around 300 - 900 ns and won't unduly impact performance
    ///   due to log entries. The only drawback with this class is that an IO operation (such as a
    ///   Console.Out.WriteLine) is required to inspect the class content at run-time.
    /// </summary>
    public class TimeLog {
        private class Entry {
            private static long _lastTimestamp;

            public long TimeStamp { get; set; }
            public string Prefix { get; set; }
            public string Msg { get; set; }
            public object Parm1 { get; set; }
            public object Parm2 { get; set; }
            public object Parm3 { get; set; }
            public object Parm4 { get; set; }

            public string ToString(long lastTimestamp) {
                string result;
                try {
                    string str;
                    // With no arguments, Msg is printed as it is, so braces in it need no
                    // escaping.
                    if (Parm1 == null && Parm2 == null && Parm3 == null && Parm4 == null)
                        str = Msg;
                    else
                        str = string.Format(CultureInfo.InvariantCulture, Msg, Parm1 ?? string.Empty,
                                                  Parm2 ?? string.Empty,
                                                  Parm3 ?? string.Empty,
                                                  Parm4 ?? string.Empty);

                    // Times are ticks divided by Stopwatch.Frequency, giving seconds. Example:
                    // 25,000,000 ticks at 10 MHz prints as 2.500000.
                    result = string.Format(CultureInfo.InvariantCulture,
                                                   "{0:F6} +{1:F6} ({2}) {3}",
                                                   1.0*TimeStamp/Stopwatch.Frequency,
                                                   1.0*(TimeStamp - lastTimestamp)/Stopwatch.Frequency,
                                                   Prefix,
                                                   str);
                }
                catch (Exception) {
                    // A bad format string or a throwing argument still yields a line instead of
                    // losing the entry.
                    result = Msg + " (Exception formatting)";
                }

                return result;
            }

            /// <summary>
            /// Deltas are measured against the last entry formatted through this overload. That
            /// value is one static shared by all logs and threads, so interleaved calls skew the
            /// deltas.
            /// </summary>
            public override string ToString() {
                string s = ToString(_lastTimestamp);
                _lastTimestamp = TimeStamp;
                return s;
            }
        }

        public string Prefix { get; set; }
        public static bool LogImmediate { get; set; }

        volatile int entryPtr;
        volatile bool isLogFull;
        int logSize;
        Entry[] entries;
        Stopwatch watch = new Stopwatch();

        TimeLog parent = null;

        protected TimeLog() { }

        /// <summary>
        /// Create a new timelog
        /// </summary>
        /// <param name="logSize">The number of entries to log (can NOT be changed once set)</param>
        public static TimeLog GetInstance(int logSize, string prefix) {
            TimeLog log = new TimeLog();
            log.watch.Start();
            log.Prefix = prefix;
            log.logSize = logSize;

            // Every slot is filled in advance so Stamp never allocates an Entry. logSize must be
            // at least 1, since Stamp indexes slot 0.
            log.entries = new Entry[logSize];
            for (int i = 0; i < logSize; i++) {
                log.entries[i] = new Entry();
            }

            return log;
        }

        /// <summary>
        /// Stamp in the log -- to be used with the same semantics (and caveats) as Console.Out.Writeline
        /// </summary>
        /// <param name="message"></param>
        public virtual void Stamp(string message) {
            Stamp(message, null, null, null, null);
        }

        /// <summary>
        /// Stamp in the log -- to be used with the same semantics (and caveats) as Console.Out.Writeline
        /// </summary>
        /// <param name="message"></param>
        /// <param name="arg1"></param>
        public virtual void Stamp(string message, object arg1) {
            Stamp(message, arg1, null, null, null);
        }

        /// <summary>
        /// Stamp in the log -- to be used with the same semantics (and caveats) as Console.Out.Writeline
        /// </summary>
        /// <param name="message"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        public virtual void Stamp(string message, object arg1, object arg2) {
            Stamp(message, arg1, arg2, null, null);
        }

        /// <summary>
        /// Stamp in the log -- to be used with the same semantics (and caveats) as Console.Out.Writeline
        /// </summary>
        /// <param name="message"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="arg3"></param>
        public virtual void Stamp(string message, object arg1, object arg2, object arg3) {
            Stamp(message, arg1, arg2, arg3, null);
        }

        /// <summary>
        /// Stamp in the log -- to be used with the same semantics (and caveats) as Console.Out.Writeline
        /// </summary>
        /// <param name="message"></param>
        /// <param name="arg1"></param>
        /// <param name="arg2"></param>
        /// <param name="arg3"></param>
        /// <param name="arg4"></param>
        public virtual void Stamp(string message, object arg1, object arg2, object arg3, object arg4) {
            // A TimeLog with a parent writes into the parent's ring but keeps its own Prefix and
            // stopwatch.
            var log = this;
            if (parent != null)
                log = parent;

            Entry[] localEntries = log.entries;
            Int32 localEntryPtr = -1;

            while (true) {
                localEntryPtr = log.entryPtr;

                if (localEntryPtr == log.logSize - 1) {
                    log.isLogFull = true;
                    // Wraps from the last slot back to 0. isLogFull is set before the swap so that
                    // Dump switches to ring order. If another thread moved entryPtr first, the
                    // loop retries with the fresh value.
                    if (System.Threading.Interlocked.CompareExchange(ref log.entryPtr, 0, localEntryPtr)
                        != localEntryPtr)
                        continue;
                }
                else if (System.Threading.Interlocked.CompareExchange(ref log.entryPtr, localEntryPtr + 1, localEntryPtr)
                         != localEntryPtr)
                    continue;
                break;
            }

            // Fields are written after the slot is reserved, so a concurrent Dump can read an
            // entry that is only partly written. Once the log has wrapped, a slow writer can also
            // be overtaken by a faster one.
            Entry entry = localEntries[localEntryPtr];
            entry.TimeStamp = watch.ElapsedTicks;
            entry.Prefix = Prefix;

            entry.Msg = message;
            entry.Parm1 = arg1;
            entry.Parm2 = arg2;
            entry.Parm3 = arg3;
            entry.Parm4 = arg4;

            if (LogImmediate)
                Console.WriteLine(entry);
        }

        /// <summary>
        /// Dump the log in chronological order to the input writemethod.
        /// </summary>
        /// <param name="writeMethod">A method to which each log entry should be fed</param>
        public virtual void Dump(Action<string> writeMethod) {
            // it is OK if Entrys are added during the dump -- they'll simply be missed
            int localEntryPtr = entryPtr;

            var start = 0;
            var end = localEntryPtr;

            // Once full, the oldest entry sits at entryPtr. Example: with logSize 4 and entryPtr
            // 1, entries print in the order 1, 2, 3, 0.
            if (isLogFull) {
                start = localEntryPtr;
                end = logSize;
            }

            writeMethod("############# Time Log ##############");
            long lastTimestamp = 0;
            // i counts entries and start is the ring index, which wraps back to 0 at logSize.
            for (int i = 0; i < end; i++) {
                Entry entry = entries[start];
                // The first entry shows a delta of +0.000000 because it is measured against
                // itself.
                if (i == 0) {
                    lastTimestamp = entry.TimeStamp;
                }

                string logMsg = entry.ToString(lastTimestamp);
                writeMethod(logMsg);
                if (++start >= logSize) {
                    start = 0;
                }
                lastTimestamp = entry.TimeStamp;
            }

            if (localEntryPtr != entryPtr)
                writeMethod("WARNING: Log entries added during dump");
        }

        /// <summary>
        /// Clear the log
        /// </summary>
        public virtual void Clear() {
            // Old entries stay in the array, but Dump stops showing them because it reads only up
            // to entryPtr.
            entryPtr = 0;
            isLogFull = false;
        }
    }
}
