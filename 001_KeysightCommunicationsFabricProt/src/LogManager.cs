using System;
using System.Threading;
using System.Diagnostics;
using Android.Util;
using System.Security.Cryptography;

namespace Keysight.CommunicationsFabric.Protocol
{
	public static class LogManager
	{
		/// <summary>
		/// Default threshold 2 equals Error, so Trace, Debug, Info and Warn are suppressed until a
		/// listener raises it.
		/// </summary>
		static int logLevelVal = 2;
		static Process currentProcess = Process.GetCurrentProcess ();

		internal static int LogLevelValue {
			get { return logLevelVal; }
			set { logLevelVal = value; }
		}

		internal static event EventHandler<LogMessageEventArgs> MessageLogged;

		internal static void OnMessageLogged(object sender,
			LogLevel logLevel,
			DateTime time,
			string hostName,
            string loggerName,
			string message,
			Exception e)
		{
			LogMessageEventArgs eventArgs =
				new LogMessageEventArgs (currentProcess,
					Thread.CurrentThread,
					logLevel,
					time,
					hostName,
                    loggerName,
                    message,
					e);
            // Every message that passes the global threshold reaches the console, even when no
            // listener is registered.
            System.Console.WriteLine(eventArgs.FormattedMessage);
            // The null-conditional invoke keeps logging from throwing when there are no
            // subscribers.
            MessageLogged?.Invoke(sender, eventArgs);
		}

		/// <summary>
		/// Get the instance of Logger class with default name
		/// </summary>
		/// <returns>Logger instance</returns>
		public static Logger GetLogger ()
		{
			return GetLogger (null);
		}

		/// <summary>
		/// Get the instance of Logger class with provided name 
		/// </summary>
		/// <param name="name">name for Logger instance</param>
		/// <returns>Logger instance</returns>
		public static Logger GetLogger (string name)
		{
			// The name is the class of the first frame outside LogManager, so a call through
			// GetLogger() is named after its caller too.
			if (name == null) {
				// set default name to be class name
				StackTrace stackTrace = new StackTrace ();
				int frame = 0;
				while (stackTrace.GetFrame (frame).GetMethod ().DeclaringType == typeof (LogManager))
					++frame;
				name = stackTrace.GetFrame (frame).GetMethod ().DeclaringType.FullName;
			}

			return new Logger (name);
		}
	}
}
