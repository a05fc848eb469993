/*
 * Tracks one worker thread's running state and stop-request flag, and lets a caller wait on an
 * event handle for the thread to finish.
 */
using Keysight.CommunicationsFabric.Protocol;
using System.Threading;

namespace Keysight.MobileX.AppLibrary
{
    // Wrapper for a worker thread to manage shutdown and logging
    class WorkerThread
    {
        internal bool IsRunning { get; private set; }
        private readonly EventWaitHandle _waitObject;
        private string _name;

        private bool StopRequested { get; set; }

        internal void RequestStop()
        {
            StopRequested = true;
        }

        /// <summary>
        /// Returns true at once when not running. Otherwise it flags the stop and reports whether
        /// the handle was signalled within the timeout.
        /// </summary>
        internal bool WaitForStop(int timeoutMilli)
        {
            if (!IsRunning)
            {
                return true;
            }
            StopRequested = true;
            var ret = _waitObject.WaitOne(timeoutMilli);
            OS.Instance.TimeLog.Stamp("WaitForStop {0} result={1}", _name, ret ? "OK" : "Timeout");
            return ret;
        }

    }
}
