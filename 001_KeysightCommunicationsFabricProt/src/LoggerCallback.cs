using System;
namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Subscribes a handler to LogManager.MessageLogged and passes on only messages at or more
    /// severe than its own level. Setting that level may also raise the global threshold.
    /// </summary>
    class LoggerCallback
    {
        EventHandler<LogMessageEventArgs> cb;
        static string hostname;
        /// <summary>
        /// The level stays at Off (0) until SetLevel is called, so only messages logged at Off
        /// itself pass CbFunc.
        /// </summary>
        LogLevel curLevel = LogLevel.Off;
        internal LoggerCallback(EventHandler<LogMessageEventArgs> loggerCallback)
        {
            cb = loggerCallback;
            if (hostname == null)
            {
                hostname = CommunicationUtilities.GetHostName();
            }
            LogManager.MessageLogged += CbFunc; // register to log manager.
        }

        internal void SetLevel(LogLevel level)
        {
            curLevel = level; // to control individual logger side.
            // The global threshold only grows here, so it stays at the most verbose level any
            // callback asked for.
            if(LogManager.LogLevelValue < level.Value)// to control whole logging framework
            {
                LogManager.LogLevelValue = level.Value;
            }
        }
        internal void CbFunc(object sender, LogMessageEventArgs e)
        {
            if (curLevel.Value >= e.LogLevel.Value)
            {
                cb.Invoke(sender, e);
            }
        }
    }
}
