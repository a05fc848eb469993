/*
 * Increment and decrement calls on a counted read-only state.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    interface IReadOnly
    {
        void IncrementReadOnly();
        void DecrementReadOnly();
    }
}
