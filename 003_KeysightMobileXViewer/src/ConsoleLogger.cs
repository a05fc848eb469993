using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.Viewer
{
    /// <summary>
    /// The console output of the fabric's log: LogManager writes each message that passes its
    /// threshold to the console, so the print level is that threshold.
    /// </summary>
    internal static class ConsoleLogger
    {
        public static readonly LogLevel Warn = LogLevel.Warn;

        public static void SetPrintLevel(LogLevel level)
        {
            LogManager.LogLevelValue = level.Value;
        }
    }
}
