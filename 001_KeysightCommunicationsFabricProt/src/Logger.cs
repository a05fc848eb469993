/*
 * Logger sends messages to LogManager.OnMessageLogged after checking them against the process-wide
 * threshold LogManager.LogLevelValue. Each level method's one-argument form passes a null
 * exception on to Log. Lower level values are more severe, so a message passes when its value is
 * at or below the threshold.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
	public class Logger
	{
		string name = String.Empty;

		public Logger (string name)
		{
			this.name = name;
		}

		public bool IsTraceEnabled {
			get { return IsEnabled (LogLevel.Trace); }
		}

		public bool IsDebugEnabled {
			get { return IsEnabled (LogLevel.Debug); }
		}

		public bool IsInfoEnabled {
			get { return IsEnabled (LogLevel.Info); }
		}

		public bool IsErrorEnabled {
			get { return IsEnabled (LogLevel.Error); }
		}

		public void Trace (string message)
		{
			Trace (message, null);
		}

		public void Trace (string message, Exception exception)
		{
			Log (LogLevel.Trace, message, exception);
		}

		public void Debug (string message)
		{
			Debug (message, null);
		}

		public void Debug (string message, Exception exception)
		{
			Log (LogLevel.Debug, message, exception);
		}

		public void Info (string message)
		{
			Info (message, null);
		}

		public void Info (string message, Exception exception)
		{
			Log (LogLevel.Info, message, exception);
		}

		public void Warn (string message)
		{
			Warn (message, null);
		}

		public void Warn (string message, Exception exception)
		{
			Log (LogLevel.Warn, message, exception);
		}

		public void Error (string message)
		{
			Error (message, null);
		}

		public void Error (string message, Exception exception)
		{
			Log (LogLevel.Error, message, exception);
		}

		public bool IsEnabled (LogLevel level)
		{
			// With the default threshold of 2, Error (2) passes and Warn (3) does not.
			return (LogManager.LogLevelValue >= level.Value);
		}

		public void Log (LogLevel level, string message)
		{
			Log (level, message, null);
		}

		public void Log (LogLevel level, string message, Exception exception)
		{
			// Messages that fail this check return here, so neither the console nor any
			// MessageLogged handler sees them.
			if (!IsEnabled (level)) {
				return;
			}

			// The host name is passed as null, and the timestamp is local time taken before any
			// handler runs.
			LogManager.OnMessageLogged (this, level, DateTime.Now, null, name, message, exception);
		}
	}
}
