/*
 * Provides crash and event logging that can carry optional extra info. The single-argument
 * overloads pass a null ArgMap to the abstract two-argument forms. DummyLogger discards both kinds
 * of entry.
 */
using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    public abstract class AnalyticsLogger
    {
        public virtual void LogCrash(Exception exception)
        {
            this.LogCrash(exception, null);
        }

        public abstract void LogCrash(Exception exception, ArgMap additionalInfo);

        public virtual void LogEvent(string eventName)
        {
            this.LogEvent(eventName, null);
        }

        public abstract void LogEvent(string eventName, ArgMap additionalInfo);

        /// <summary>
        /// Every call is ignored, so this can serve where nothing should be recorded.
        /// </summary>
        internal class DummyLogger : AnalyticsLogger
        {
            public override void LogCrash(Exception e, ArgMap additionalInfo) { }
            public override void LogEvent(string eventName, ArgMap additionalInfo) { }
        }
    }
}
