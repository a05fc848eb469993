/*
 * Exception reporting a failed connection to a KfJson host; when the internal
 * IsAuthenticationFailure flag is set, ToString reports an authorization failure instead.
 */
using System;

namespace Keysight.CommunicationsFabric.Protocol
{
    [Serializable]
    class KfJsonException : Exception
    {
        internal bool IsAuthenticationFailure { get; set; }

        public override string ToString()
        {
            if (!IsAuthenticationFailure)
            {
                return "Unable to connect to KfJson host";
            }
            return "Authorization failure";
        }
    }
}
