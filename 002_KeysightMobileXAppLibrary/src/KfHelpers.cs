using System;
using Keysight.CommunicationsFabric.Protocol;

namespace Keysight.MobileX.AppLibrary
{
    static class KfHelpers
    {
        static readonly Logger log = LogManager.GetLogger ("KfHelpers");

        /// <summary>
        /// Raises the event if anyone subscribed; a handler's exception is logged and does not
        /// reach the code that raised the event.
        /// </summary>
        internal static void SafeInvoke<T> (EventHandler<T> handler, object sender, T args)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler (sender, args);
            }
            catch (Exception e)
            {
                log.Error ("Event handler failed", e);
            }
        }
    }
}
