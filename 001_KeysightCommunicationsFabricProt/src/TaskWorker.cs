using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#if LIBLOG
using Log = Keysight.CommunicationsFabric.Utilities.Logger;
#endif

namespace Keysight.CommunicationsFabric.Protocol {
    /// <summary>
    /// This simplified worker runs only a single thread, so as to enforce a first
    /// in first out.  Add "work" to it by pushing method invokes onto the queue.
    /// </summary>
    public class TaskWorker {
        /// <summary>
        /// Logger for debugging issues
        /// </summary>
        private Logger log;

        /// <summary>
        /// The number of outstanding cbs that must be invoked on this queueloop.  If zero, the threadpool should not
        /// be running a thread invoking queueLoop for this object.
        /// </summary>
        private long _activeWorkCount = 0;

        /// <summary>
        /// Used to decrement to 0 the cbCount in queueLoop 
        /// </summary>
        private bool _timeToStop = false;

        /// <summary>
        /// Used to give unique names to instances
        /// </summary>
        private static int _instanceCount = 0;

        /// <summary>
        /// Get a TaskWorker with a default name
        /// </summary>
        public TaskWorker()
            : this(string.Format(CultureInfo.InvariantCulture, "TaskWorker #{0}", _instanceCount)) {
        }

        private readonly object _uniqueLock = new object();
        private readonly HashSet<Action> _uniqueActions = new HashSet<Action>();

        /// <summary>
        ///Lock for _workFifo
        /// </summary>
        private object _workLock = new object();

        /// <summary>
        /// The list of work cbs that should be invoked on the queueLoop.
        /// </summary>
        private readonly Queue<Action> _workFifo = new Queue<Action>();

        /// <summary>
        /// Construct a TaskWorker with the specified name
        /// </summary>
        /// <param name="name">The TaskWorker name</param>
        public TaskWorker(string name) {
            _instanceCount++;
            log = LogManager.GetLogger(name);
        }

        private void TaskWorkerThread() {
            while (!_timeToStop) {
                Action cb = null;

                lock (_workLock) {

                    if (_workFifo.Count == 0) {
                        log.Error("Unexpected work count == 0 in worker thread");
                        _activeWorkCount = 0;
                        break;
                    }

                    cb = _workFifo.Dequeue();
                }

                try {
                    cb();
                }
                catch (Exception ex) {
                    log.Error("Exception in worker: ", ex);
                }

                lock (_workLock) {
                    if (--_activeWorkCount == 0) {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Add a method to the queue of methods in the worker
        /// </summary>
        /// <param name="work">The delegate to execute in the worker</param>
        public void AddWork(Action work) {
            if (_timeToStop || work == null) {
                return;
            }

            long count;
            lock (_workLock) {
                _workFifo.Enqueue(work);
                count = ++_activeWorkCount;
            }

            if (count == 1) {
                MThreadPool.QueueUserWorkItem(TaskWorkerThread);
            }
        }

        public void AddUniqueWork(Action work) {
            if (work == null) {
                return;
            }

            lock (_uniqueLock) {
                if (_uniqueActions.Contains(work)) {
                    return;
                }
                _uniqueActions.Add(work);
            }

            AddWork(() => {
                lock (_uniqueLock) {
                    _uniqueActions.Remove(work);
                }
                work();
            });
        }

        
        public bool IsEmpty {
            get {
                lock (_workLock) {
                    return _workFifo.Count == 0;
                }
            }
        }
    }
}
