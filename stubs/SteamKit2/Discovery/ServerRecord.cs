// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Net;

namespace SteamKit2.Discovery
{
    /// <summary>A Steam server address from a server list. The stand-in never connects to it.</summary>
    public sealed class ServerRecord
    {
        internal ServerRecord(EndPoint endPoint, ProtocolTypes protocolTypes)
        {
            EndPoint = endPoint ?? throw new ArgumentNullException(nameof(endPoint));
            ProtocolTypes = protocolTypes;
        }

        /// <summary>An IPEndPoint for a numeric address, otherwise a DnsEndPoint (never resolved).</summary>
        public EndPoint EndPoint { get; }

        public ProtocolTypes ProtocolTypes { get; }

        public override string ToString()
        {
            return EndPoint + " (" + ProtocolTypes + ")";
        }
    }
}
