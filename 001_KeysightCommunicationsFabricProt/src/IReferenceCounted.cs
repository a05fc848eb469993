/*
 * AddReference takes a reference and ReleaseReference gives one back.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    public interface IReferenceCounted
    {
        void AddReference();
        void ReleaseReference();
    }
}
