/*
 * Holds one process-wide name/value map behind a lock. SetEnvironment stores an entry under that
 * lock, and GetEnvironment returns a new ArgMap built from the shared map while holding the same
 * lock.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    class CommEnvironment
    {
        private static readonly ArgMap Environment = new ArgMap();

        internal static void SetEnvironment(string name, string value)
        {
            lock (Environment)
            {
                Environment[name] = value;
            }
        }

        internal static ArgMap GetEnvironment()
        {
            ArgMap env;
            lock (Environment)
            {
                env = new ArgMap(Environment);
            }
            return env;
        }
    }
}
