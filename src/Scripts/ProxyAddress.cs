/*
 * Holds one shared, settable endpoint, which stays null until code assigns it.
 */
using System.Net;

namespace Client
{
    internal static class ProxyAddress
    {
        internal static IPEndPoint addressServerEndPoint;
    }
}
