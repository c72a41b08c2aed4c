/*
 * Fetches Steam app info through a SteamKit client and a cache. The cache can be loaded, cleared,
 * saved per app and watched for changes. It also compresses all app infos into an output file.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    public interface ISteamCmdProcessor
    {
        Task CacheAllAppInfosAsync();
        void ClearCache();
        Task CompressAllAppInfos(bool compareOldData, bool deleteCompressedAppInfoFiles);
        /// <summary>
        /// The CompressAllAppInfos overloads add, step by step, an explicit cache table, an output
        /// file and a cache folder. Only the form that takes all of them has the Async suffix.
        /// </summary>
        Task CompressAllAppInfos(ConcurrentDictionary<string, SteamAppInfo> appCacheTable, bool compareOldData, bool deleteCompressedAppInfoFiles);
        Task CompressAllAppInfos(string outputFile, string appCacheFolder, bool compareOldData, bool deleteCompressedAppInfoFiles);
        Task CompressAllAppInfosAsync(ConcurrentDictionary<string, SteamAppInfo> appCacheTable, string outputFile, string appCacheFolder, bool compareOldData, bool deleteCompressedAppInfoFiles);
        /// <summary>
        /// useCache defaults to true.
        /// </summary>
        Task<ISteamAppInfo> GetAppInfoAsync(string steamId, bool useCache = true);
        Task<ISteamAppInfo> GetAppInfoDataBySteamKitAsync(string steamId);
        Task<Dictionary<string, ISteamAppInfo>> GetAppInfosDataBySteamKitAsync(List<string> steamIdList);
        /// <summary>
        /// Batch lookup by numeric ids; the string-id overload above returns the same string-keyed
        /// dictionary.
        /// </summary>
        Task<Dictionary<string, ISteamAppInfo>> GetAppInfosDataBySteamKitAsync(List<uint> steamIdList);
        Task<ISteamAppInfo> GetAppInfoFromCacheAsync(string steamId);
        Task LoadCacheAsync();
        /// <summary>
        /// Synchronous, unlike the app info fetches around it.
        /// </summary>
        bool IsAppAGame(string steamId);
        bool SaveAppInfoToCache(ISteamAppInfo appInfo);
        bool WatchAppInfoSource();
    }
}
