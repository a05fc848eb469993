/*
 * Holds a fixed four-byte sequence; the property returns the same shared array on every call.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    static class CommunicationAttributes
    {
        static readonly byte[] LXI_MAGIC = {
                     0x4c, 0x58, 0x49, 0x0a
                    };
        internal static byte[] LxiMagic
        {
            get { return LXI_MAGIC; }
        }
    }
}
