using System;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	/// Provide a simple thread pool to avoid PC and mobile issues of using mulitple threads for similar tasks.
	/// At this point there's no limit to the number of threads, as the blocking queue is not blocking the queue,
	/// only the worker.  In most tasks these will be short-lived.
	/// </summary>
	public static class MThreadPool
	{
		private struct QueueItem
		{
			internal QueueItem(Action work, string name)
			{
				this.Work = work;
				this.Name = name;
			}

			internal readonly string Name;
			internal readonly Action Work;
		}

		private static Logger _log = LogManager.GetLogger("MThreadPool");
		private static volatile int _workCount = 0, _threadCount = 0;
		/// <summary>
		/// While this stays 0, every worker is a dedicated background thread and the ThreadPool
		/// branch is never taken.
		/// </summary>
		private static int useThreadPoolFirstCount = 0;

		private static BlockingQueue<QueueItem> _workQueue = new BlockingQueue<QueueItem>();

		private static TimeLog tlog = null;

		public static TimeLog AddLog
		{
			set
			{
				tlog = value;
			}
		}

		public static void CreateInitialThreads(int initialNumberOfThreads)
		{

			// Runs as a work item itself, so it takes one worker and keeps adding threads until
			// _threadCount reaches the requested number.
			MThreadPool.QueueUserWorkItem(() => 
			{
					while (initialNumberOfThreads > _threadCount)
					{
						AddThread();
					}
			});

		}

		public static void QueueUserWorkItem(Action callback)
		{
			int workCount = Interlocked.Increment(ref _workCount);
			_workQueue.Enqueue(new QueueItem(callback, null));
			// A thread is added whenever queued plus running work exceeds the worker count.
			// Workers never exit, so the count only grows.
			if (workCount > _threadCount)
			{
				AddThread();
			}
		}

		public static void QueueUserWorkItem(Action callback, string threadName)
		{
			int workCount = Interlocked.Increment(ref _workCount);
			_workQueue.Enqueue(new QueueItem(callback, threadName));
			if (workCount > _threadCount)
			{
				AddThread();
			}
		}

		private static void AddThread()
		{
			int count = Interlocked.Increment(ref _threadCount);

			if (count > useThreadPoolFirstCount)
			{
				 // Background threads do not keep the process alive.
				 Thread t = new Thread(TaskWorkerThread) { IsBackground = true, Name = string.Format(CultureInfo.InvariantCulture, "MThreadPool#{0}", count) };
				 t.Start(count);
			}
			else
			{
				 ThreadPool.QueueUserWorkItem(TaskWorkerThread, count);
			}
		}

		/// <summary>
		/// Worker loop: takes queued work items one at a time and runs them, logging any exception.
		/// </summary>
		/// <param name="numObj"> number of thread </param>
		private static void TaskWorkerThread(object numObj)
		{
			int threadNumber = (int) numObj;
			Thread thisThread = Thread.CurrentThread;
			string name = thisThread.Name;

			while (true)
			{
				try
				{
					QueueItem item = _workQueue.Dequeue(-1); //Task is blocked until something is in the queue -1

					if (item.Name != null)
					{
						// The item name is used only in the error log for this item.
						name = item.Name;
					}

					if (item.Work != null)
					{
						item.Work();
					}
				}
				catch (Exception e)
				{
					_log.Error(string.Format(CultureInfo.InvariantCulture, "Exception in worker #{0}, name={1}: ", threadNumber, name), e);
				}

				name = thisThread.Name;
				// Decremented even after an exception, so _workCount always counts queued plus
				// running items.
				Interlocked.Decrement(ref _workCount);
			}
		}

		public static int ThreadCount
		{
			get
			{
				return _threadCount;
			}
		}
	}
}
