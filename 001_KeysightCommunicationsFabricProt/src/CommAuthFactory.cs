/*
 * Returns the static user-lookup delegate the server role of AuthScram calls.
 */
namespace Keysight.CommunicationsFabric.Protocol
{
    class CommAuthFactory
    {
        private static CommAuthGetUserDel userHandler;

        internal static CommAuthGetUserDel GetUserHandler()
        {
            return userHandler;
        }
    }
}
