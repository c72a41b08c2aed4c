/*
 * Declares a Steam client wrapper that connects, disconnects, logs in anonymously and fetches app
 * info for one or many app ids, either blocking with a timeout or asynchronously.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using SteamKit2;

namespace Ixtelin.GameManagerServiceLib
{
    public interface ISteamKitTwo
    {
        /// <summary>
        /// Batch results come back keyed by string, not by the uint app id that was passed in.
        /// </summary>
        Dictionary<string, ISteamAppInfo> GetSteamAppInfo(IEnumerable<uint> appIds, int timeOut);
        ISteamAppInfo GetSteamAppInfo(uint appId, int timeOut);
        Task<Dictionary<string, ISteamAppInfo>> GetSteamAppInfoAsync(IEnumerable<uint> appIds);
        Task<ISteamAppInfo> GetSteamAppInfoAsync(uint appId);
        bool IsConnected { get; }

        bool Connect(int timeOut, int retries = -1);
        bool Disconnect(int timeOut);
        bool LoginAnonymous(int timeOut);
    }
}
