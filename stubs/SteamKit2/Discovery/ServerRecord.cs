// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System.Net;

namespace SteamKit2.Discovery
{
    /// <summary>A Steam server address from a server list. The stand-in's lists are always empty, so it makes none.</summary>
    public sealed class ServerRecord
    {
        private ServerRecord()
        {
        }

        public EndPoint EndPoint { get; }
    }
}
