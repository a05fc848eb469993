using System.IO;

namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// Encodes objects (maps, lists and values) to bytes and decodes them back.
    /// </summary>
    public interface IObjectCoder
    {
        object Decode(Stream input);
        void Encode(Stream output, object messages);
        byte[] Encode(object messages);
    }
}
