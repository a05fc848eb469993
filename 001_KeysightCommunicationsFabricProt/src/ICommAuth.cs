/*
 * Declares an exchange set up with a client flag and parameters that emits and accepts ArgMap
 * messages and reports completion and success.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    internal interface ICommAuth
    {
        void Init(bool isClient,ArgMap ioParameters);
        ArgMap GetMessageTransmit();
        void OnMessageReceive(ArgMap message);
        bool IsSuccess { get; }
        bool IsComplete { get; }
    }
}
