// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

namespace SteamKit2.Discovery
{
    /// <summary>
    /// Server list kept in a file. The stand-in reaches no server, so the file is not read and a
    /// SteamClient built with this provider starts with an empty server list.
    /// </summary>
    public sealed class FileStorageServerListProvider
    {
        public FileStorageServerListProvider(string filename)
        {
        }
    }
}
