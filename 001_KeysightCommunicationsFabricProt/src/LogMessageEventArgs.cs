using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace Keysight.CommunicationsFabric.Protocol
{
	/// <summary>
	///  A logging message that contains all the context for the log.
	/// </summary>
	class LogMessageEventArgs : EventArgs
	{
		/// <summary>
		/// Creates a log message with a timestamp and the calling thread.
		/// </summary>
		/// <param name="process"> Current process </param>
		/// <param name="thread"> Current thread </param>
		/// <param name="logLevel"> Log level </param>
		/// <param name="time"> present time in local time. </param>
		/// <param name="hostName"> machine name </param>
		/// <param name="loggerName"> name of logger </param>
		/// <param name="message"> the message to be logged </param>
		/// <param name="e"> an exception to be logged if present. </param>
		internal LogMessageEventArgs(Process process, Thread thread, LogLevel logLevel, DateTime time, string hostName, string loggerName, string message, Exception e)
		{
			Process = process;
			Thread = thread;
			this.LogLevel = logLevel;
			Time = time;
			HostName = hostName;
			LoggerName = loggerName;
			Message = message;
			this.Exception = e;
		}

		public Process Process
		{
			get;
		}

		public Thread Thread
		{
			get;
		}

		public Exception Exception
		{
			get;
		}

		/// <summary>
		/// Gets the <seealso cref="LogLevel"/> for this log message.
		/// </summary>
		public LogLevel LogLevel
		{
			get;
		}

		/// <summary>
		/// Gets the time that this log message was logged.
		/// </summary>
		/// <value>local time</value>
		public DateTime Time
		{
			get;
		}

		/// <summary>
		/// Machine name
		/// </summary>
		public string HostName
		{
			get;
		}

		/// <summary>
		/// Name of logger.
		/// </summary>
		public string LoggerName
		{
			get;
		}

		/// <summary>
		/// The log message straight from the log request
		/// </summary>
		public string Message
		{
			get;
		}

		/// <summary>
		/// The full formatted message including the process, thread, timestamp, etc. as applicable.
		/// </summary>
		public string FormattedMessage
		{
			get
			{
				// Unnamed threads are identified by their managed thread id instead.
				string threadName = Thread.Name;
				if (string.IsNullOrEmpty(threadName))
				{
					threadName = Convert.ToString(Thread.ManagedThreadId, CultureInfo.InvariantCulture);
				}

				var sb = new System.Text.StringBuilder();
				// Process and Thread must be non-null, or this throws. The timestamp carries
				// month, day, 24-hour time and milliseconds but no year, and Time is printed as
				// stored.
				sb.AppendFormat(CultureInfo.InvariantCulture, "{0:MM/dd H:mm:ss.fff} [Process '{1}': {2}] [{3}] {4} - {5} - {6}", Time, Process.ProcessName, Process.Id, threadName, LogLevel.Name, LoggerName, Message);
				string exceptionString = null;
				if (Exception != null)
				{
					// Appended straight after the message with no separator: type name, message, a
					// newline, then the stack trace.
					exceptionString = Exception.GetType().Name + ":" + Exception.Message + "\n" + Exception.StackTrace;
				}
				if (exceptionString != null)
				{
					sb.Append(exceptionString);
				}

				return sb.ToString();
			}
		}
	}
}
