// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

namespace SteamKit2
{
    /// <summary>Result codes the stand-in reports.</summary>
    public enum EResult
    {
        OK = 1,
        NoConnection = 3,
    }
}
