namespace Keysight.CommunicationsFabric.Protocol
{
    /// <summary>
    /// A manager (node) entry of the communication directory.
    /// </summary>
    public interface IMManagerDescription
    {
    }
}
