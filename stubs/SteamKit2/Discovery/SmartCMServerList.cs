// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Collections.Generic;
using System.Linq;

namespace SteamKit2.Discovery
{
    /// <summary>
    /// The server list of a SteamClient. It starts empty; nothing is fetched from Steam's
    /// directory or read from a server list file.
    /// </summary>
    public sealed class SmartCMServerList
    {
        private readonly object listLock = new object();
        private ServerRecord[] records = new ServerRecord[0];

        internal SmartCMServerList()
        {
        }

        /// <summary>Replaces the list with a snapshot of endpoints (a lazy query is read once, here). Null entries are dropped.</summary>
        public void ReplaceList(IEnumerable<ServerRecord> endpoints)
        {
            if (endpoints == null)
            {
                throw new ArgumentNullException(nameof(endpoints));
            }

            ServerRecord[] snapshot = endpoints.Where(record => record != null).ToArray();
            lock (listLock)
            {
                records = snapshot;
            }
        }

        /// <summary>A copy of the current list, in order.</summary>
        public ServerRecord[] GetAllEndPoints()
        {
            lock (listLock)
            {
                return (ServerRecord[])records.Clone();
            }
        }
    }
}
