// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;

namespace SteamKit2
{
    /// <summary>
    /// Transports a server record is said to accept. The numbers are what BasicServerListProto
    /// stores in the server list file, so they must not change.
    /// </summary>
    [Flags]
    public enum ProtocolTypes
    {
        Tcp = 1,
        Udp = 2,
    }
}
