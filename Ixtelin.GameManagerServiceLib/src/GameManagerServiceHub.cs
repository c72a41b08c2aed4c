/*
 * Serves the game manager service as a SignalR hub whose public methods are called by connected
 * clients. Most of them pass the call on to the game list and settings manager, the game scanner
 * or the EGID proxy API. Per-client calls first find the caller's client instance in a static map
 * keyed by SignalR connection id. ConfigSetUniqueUserIdWithClientVersion fills that map through
 * AssociateUser, and disconnecting empties it, so a connection must register before those calls
 * return real data. Without a registered instance they return a fallback value (a failure code,
 * null, empty string, zero or default), usually after logging. Game lists go back in pages of at
 * most 16 signatures.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;

namespace Ixtelin.GameManagerServiceLib
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Derives from the typed Hub, so any client callbacks would be checked against
    /// IGameManagerServiceHubClient; none of the methods here call back to clients.
    /// </summary>
    public class GameManagerServiceHub : Hub<IGameManagerServiceHubClient>, IGameManagerService
    {
        /// <summary>
        /// Page size for every partial game list: each streamed chunk or returned page holds at
        /// most this many signatures. For example, a 40-entry list read from offset 0 goes out as
        /// 16, 16 and 8.
        /// </summary>
        private static readonly int MaxGameListSize = 16;

        private readonly IGameManagerServiceClientInstanceFactory clientInstanceFactory;
        private readonly IEgidProxyApi egidProxyApi;
        private readonly IGameListAndSettingsManager gameListAndSettingsManager;
        private readonly IGameScanner gameScannerManager;
        private readonly log4net.ILog logger;
        /// <summary>
        /// Maps a SignalR connection id to the client instance registered on it. It is static, so
        /// it is shared by every hub instance and every connection. Entries are added in
        /// AssociateUser and removed in RemoveClient when the connection closes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IGameManagerServiceSignalRClientInstance> UserIdMap = new ConcurrentDictionary<string, IGameManagerServiceSignalRClientInstance>();
        /// <summary>
        /// Master game list held by the master-list paging methods. Offset 0, a null cache or an
        /// empty list forces a reload. The cache is set back to null once the last page has been
        /// produced.
        /// </summary>
        private GameSignatureList mglCache;

        /// <summary>
        /// Copies the services out of the dependency bundle. The logger is read first, so a failure
        /// reading any later property can still be logged before it is rethrown. If reading the
        /// logger itself fails, the null-conditional call skips logging.
        /// </summary>
        public GameManagerServiceHub(IGameManagerServiceDependencies dependencies)
        {
            try
            {
                this.logger = dependencies.Logger;
                this.gameListAndSettingsManager = dependencies.GameListAndSettingsManager;
                this.gameScannerManager = dependencies.GameScannerManager;
                this.egidProxyApi = dependencies.EgidProxyApi;
                this.clientInstanceFactory = dependencies.ClientInstanceFactory;
            }
            catch (Exception e)
            {
                this.logger?.Error("Error starting GMS Service: " + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Registers an executable found on the caller's side under the caller's client id, passing
        /// an empty Guid to the manager. The manager's bool result is mapped to GS_SUCCESS or
        /// GS_FAILED.
        /// </summary>
        public GameScannerErrorCode AddDetectedGame(string exePath)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }
            if (!this.gameListAndSettingsManager.AddDetectedGame(exePath, clientInstance.Id, Guid.Empty))
            {
                return GameScannerErrorCode.GS_FAILED;
            }

            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        /// Uploads game info through the EGID proxy. Unlike the other EGID calls in this hub, any
        /// exception is caught here, logged with its message only and reported as UploadFailed, so
        /// the caller gets a status back instead of an error.
        /// </summary>
        public async Task<EgidUploadStatus> AddGameInfoAsync(string username, string password, GameSignature gameInfo, EgidAccountType accountType)
        {
            EgidUploadStatus status;
            try
            {
                status = await this.egidProxyApi.AddGameInfoAsync(username, password, gameInfo, accountType);
            }
            catch (Exception e)
            {
                status = EgidUploadStatus.UploadFailed;
                this.logger?.Error($"Error calling {nameof(AddGameInfoAsync)}: {e.Message}");
            }

            return status;
        }

        /// <summary>
        /// Adds the signature to the caller's user game list, passing null as the manager's last
        /// argument; the manager's error code is returned unchanged.
        /// </summary>
        public GameScannerErrorCode AddGameToUserGameList(GameSignature signature)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.AddGameToUserGameList(signature, clientInstance.Id, null);
        }

        /// <summary>
        /// Same as AddGameToUserGameList, but the manager also returns the stored signature. With
        /// no registered client the whole tuple is null, not a tuple holding a failure code, so
        /// callers must check for null before reading either item.
        /// </summary>
        public Tuple<GameScannerErrorCode, GameSignature> AddGameToUserGameListReturnGS(GameSignature signature)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.AddGameToUserGameListReturnGS(signature, clientInstance.Id, null);
        }

        /// <summary>
        /// Adds a UWP app entry under the caller's client id and returns the manager's code.
        /// </summary>
        public GameScannerErrorCode AddUwpApp(UwpAppInfo uwpAppInfo)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.AddUwpApp(uwpAppInfo, clientInstance.Id);
        }

        /// <summary>
        /// Clears only the caller's settings: the client id scopes the manager call.
        /// ClearLocalGameList and ClearUserGameList below follow the same pattern.
        /// </summary>
        public GameScannerErrorCode ClearGameSettings()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.ClearGameSettings(clientInstance.Id);
        }

        public GameScannerErrorCode ClearLocalGameList()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.ClearLocalGameList(clientInstance.Id);
        }

        public GameScannerErrorCode ClearUserGameList()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.ClearUserGameList(clientInstance.Id);
        }

        /// <summary>
        /// Registers the caller on this connection and configures the manager for it. Per-client
        /// methods in this hub find no instance until this has run on the connection. A null or
        /// empty id is replaced with the manager's current user id. The returned code comes from
        /// ConfigSetSId only, so association and ConfigSetUniqueUserId results are not reflected in
        /// it. A null manager gives GS_FAILED and nothing is associated.
        /// </summary>
        public GameScannerErrorCode ConfigSetUniqueUserIdWithClientVersion(string appName, string id, int clientVersion)
        {
            GameScannerErrorCode eGsErrorCode;
            if (this.gameListAndSettingsManager != null)
            {
                // Fixed value passed to ConfigSetSId on every call.
                const string sId = "TestUserNoId";
                if (string.IsNullOrEmpty(id))
                {
                    this.logger?.Debug("Calling Config with empty ID, using current user");
                    id = this.gameListAndSettingsManager.GetCurrentUserId();
                }
                // The session number of the connection's client instance, or 0 when there is no
                // connection or the association threw. It is handed to the manager together with
                // the app name and id.
                var instanceNumber = AssociateUser(appName, id, clientVersion);
                this.gameListAndSettingsManager.ConfigSetUniqueUserId(appName, id, instanceNumber);
                eGsErrorCode = this.gameListAndSettingsManager.ConfigSetSId(sId);
            }
            else
            {
                eGsErrorCode = GameScannerErrorCode.GS_FAILED;
            }
            return eGsErrorCode;
        }

        /// <summary>
        /// Streams exactly one item, the status of fetching the latest master list through the EGID
        /// proxy. Exceptions from the proxy are not caught here and end the stream with an error
        /// for the caller.
        /// </summary>
        public async IAsyncEnumerable<EgidDownloadStatus> DownloadLatestMasterGameList()
        {
            var status = await this.egidProxyApi.GetLatestMglAsync();
            yield return status;
        }

        /// <summary>
        /// Streams the single result of one paged production query; limit, offset and filter go to
        /// the proxy unchanged and exceptions are not caught.
        /// </summary>
        public async IAsyncEnumerable<GameInfoCollectionDownloadResult> DownloadProductionGameInfo(string username, string password, int limit, uint offset, string filter)
        {
            var status = await this.egidProxyApi.GetProductionGameInfosAsync(username, password, limit, offset, filter);
            yield return status;
        }

        /// <summary>
        /// Staging counterpart of DownloadProductionGameInfo with the same single-item stream and
        /// the same pass-through arguments.
        /// </summary>
        public async IAsyncEnumerable<GameInfoCollectionDownloadResult> DownloadStagingGameInfo(string username, string password, int limit, uint offset, string filter)
        {
            var status = await this.egidProxyApi.GetStagingGameInfosAsync(username, password, limit, offset, filter);
            yield return status;
        }

        /// <summary>
        /// Maps both a missing client and a null or empty alias to an empty string, so callers
        /// never receive null from this method.
        /// </summary>
        public string GetAlias(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return string.Empty;
            }

            var alias = this.gameListAndSettingsManager.GetAlias(gameInfo, clientInstance.Id);
            return string.IsNullOrEmpty(alias) ? string.Empty : alias;
        }

        /// <summary>
        /// Returns null, not an empty list, when the caller has no registered client.
        /// </summary>
        public async Task<List<GameSignatureWithPid>> GetCurrentRunningGamesListAsync()
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return await this.gameListAndSettingsManager.GetRunningGamesAsync(clientInstance.Id);
        }

        /// <summary>
        /// The four default-colour lookups do not depend on the caller, so they skip the client
        /// lookup and work even on a connection that has not registered.
        /// </summary>
        public string GetDefaultColorFromExe(string exe)
        {
            return this.gameListAndSettingsManager.GetDefaultColorFromExe(exe);
        }

        public string GetDefaultColorFromGameSignature(GameSignature gameSignature)
        {
            return this.gameListAndSettingsManager.GetDefaultColorFromGameSignature(gameSignature);
        }

        public string GetDefaultColorFromImage(string imagePath)
        {
            return this.gameListAndSettingsManager.GetDefaultColorFromImage(imagePath);
        }

        public string GetDefaultColorFromSteamUrl(string url)
        {
            return this.gameListAndSettingsManager.GetDefaultColorFromSteamUrl(url);
        }

        /// <summary>
        /// A missing client reports NOT_FOUND; GetHiddenState, GetHwBoostState and GetOverlayState
        /// use the same fallback.
        /// </summary>
        public GameAttributeState GetFavoriteState(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameAttributeState.NOT_FOUND;
            }

            return this.gameListAndSettingsManager.GetFavoriteState(gameInfo, clientInstance.Id);
        }

        /// <summary>
        /// With no registered client the fallback colour name is Black; GetGameRender uses the same
        /// fallback string.
        /// </summary>
        public string GetGameColor(GameInfo gameInfo)

        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return "Black";
            }

            return this.gameListAndSettingsManager.GetGameColor(gameInfo, clientInstance.Id);
        }

        public string GetGameRender(GameInfo gameInfo)

        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return "Black";
            }

            return this.gameListAndSettingsManager.GetGameRender(gameInfo, clientInstance.Id);
        }

        public GameSettings GetGameSettings(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetGameSettings(gameInfo, clientInstance.Id);
        }

        public GameSettingsList GetGameSettingsList()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetGameSettingsList(clientInstance.Id);
        }

        public GameSignature GetGameSignature(Guid entryGuid)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetGameSignature(entryGuid, clientInstance.Id, null);
        }

        public GameAttributeState GetHiddenState(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameAttributeState.NOT_FOUND;
            }

            return this.gameListAndSettingsManager.GetHiddenState(gameInfo, clientInstance.Id);
        }

        public GameAttributeState GetHwBoostState(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameAttributeState.NOT_FOUND;
            }

            return this.gameListAndSettingsManager.GetHwBoostState(gameInfo, clientInstance.Id);
        }

        /// <summary>
        /// default(DateTime), which is DateTime.MinValue, is the no-client result here and in
        /// GetUserLastInteractTime.
        /// </summary>
        public DateTime GetInteractTime(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return default(DateTime);
            }

            return this.gameListAndSettingsManager.GetInteractTime(gameInfo, clientInstance.Id);
        }

        public GameLastPlayedInfo GetLastPlayedGame()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetLastPlayedGame(clientInstance.Id);
        }

        /// <summary>
        /// Streams the caller's local game list in chunks of up to MaxGameListSize, starting at
        /// offset. The full list comes from the manager's cached local list. If loading it throws,
        /// the list stays empty and a single empty chunk is sent. With no registered client, a
        /// single null item is streamed and the stream ends.
        /// </summary>
        public async IAsyncEnumerable<PartialGameSignatureList> GetLocalGameListPartial(int offset)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                yield return null;
                yield break;
            }

            var response = new PartialGameSignatureList();

            var fullList = new List<GameSignature>();
            try
            {
                // Task.Run moves the list load onto a worker thread while the stream awaits it.
                fullList = await Task.Run(() => this.gameListAndSettingsManager.GetLocalGameListCached(clientInstance.Id));
            }
            catch (Exception e)
            {
                this.logger?.Error("Error getting partial local game list", e);
                response = new PartialGameSignatureList();
            }

            // TotalSize and the starting Offset are set once. The same response object is sent for
            // every chunk with only SignatureList replaced, so Offset keeps the starting value
            // throughout.
            response = new PartialGameSignatureList(clientInstance.Id);
            response.Offset = offset;
            response.TotalSize = fullList?.Count ?? 0;
            response.SignatureList = new List<GameSignature>();
            // The do-while always yields at least one chunk. Example: 40 games from offset 0 send
            // 16, 16, then 8 signatures as offset reaches 16, 32 and 40, and the loop stops
            // because 40 is not greater than 40. An offset at or past the end sends one empty
            // chunk, and the empty-chunk test stops the loop.
            do
            {
                // If the manager returned null, the null-conditional and the fallback give an
                // empty chunk, matching the TotalSize of 0 set above.
                var take = fullList?.Skip(offset).Take(MaxGameListSize).ToList();
                var sigs = take ?? new List<GameSignature>();
                offset += sigs.Count;
                response.SignatureList = sigs;

                yield return response;
            }
            while (response.TotalSize > offset && response.SignatureList.Count > 0);
        }

        /// <summary>
        /// Streams the master game list in chunks, like GetLocalGameListPartial, but reads through
        /// mglCache and carries the list's Info in every response. Progress is also written to the
        /// console.
        /// </summary>
        public async IAsyncEnumerable<PartialGameSignatureList> GetMasterGameListPartial(int offset)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                Console.WriteLine("Client instance is null");
                yield return null;
                yield break;
            }

            var response = new PartialGameSignatureList();

            try
            {
                // A reload happens on offset 0 even when a cache exists, so a request starting
                // from the beginning reads the manager's current list.
                if (offset == 0 || this.mglCache == null ||
                    !this.mglCache.SignatureList.Any())
                {
                    // A null result from the manager is replaced by an empty GameSignatureList
                    // before it is cached.
                    this.mglCache = await Task.Run(() => this.gameListAndSettingsManager.GetMasterGameList() ??
                                                         new GameSignatureList());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error getting partial master game list: " + e.Message);
                this.logger?.Error("Error getting partial master game list", e);
                // On failure the stream still goes on from an empty GameSignatureList instead of
                // ending with an error.
                this.mglCache = new GameSignatureList();
            }

            var list = this.mglCache.SignatureList;
            var info = this.mglCache.Info;

            response = new PartialGameSignatureList(clientInstance.Id, info);
            response.Offset = offset;
            response.TotalSize = list.Count;
            Console.WriteLine("Getting partial master game list: ok");

            var sigs = new List<GameSignature>();
            // Same paging as the local list: at least one chunk, at most MaxGameListSize
            // signatures each, ending when offset reaches TotalSize or a chunk comes back empty.
            do
            {
                sigs = Enumerable.Skip(list, offset)
                        .Take(MaxGameListSize)
                        .ToList() ??
                       new List<GameSignature>();
                offset += sigs.Count;
                response.SignatureList = sigs;
                yield return response;
            }
            while (response.TotalSize > offset && response.SignatureList.Count > 0);

            // Runs only when the consumer reads the stream to its end. The next call then has to
            // load the list again.
            this.mglCache = null;
        }

        /// <summary>
        /// Returns a single page of a master list loaded by the manager's
        /// GetMasterGameListFromGzFile, instead of a stream. The caller pages by calling again with
        /// offset advanced by the size of the previous page. The file is read when offset is 0 or
        /// no non-empty list is cached, so a non-zero offset after the cache was cleared reads the
        /// file again.
        /// </summary>
        public PartialGameSignatureList GetMasterGameListPartialFromGzFile(int offset, string filePath)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            PartialGameSignatureList response;
            try
            {
                if (offset == 0 || this.mglCache == null ||
                    !this.mglCache.SignatureList.Any())
                {
                    this.mglCache = this.gameListAndSettingsManager.GetMasterGameListFromGzFile(filePath) ??
                                         new GameSignatureList();
                }
                var list = this.mglCache.SignatureList;
                var info = this.mglCache.Info;

                response = new PartialGameSignatureList(clientInstance.Id, info);
                response.Offset = offset;
                response.TotalSize = list.Count;
                var sigs = Enumerable.Skip(list, offset)
                        .Take(MaxGameListSize)
                       .ToList() ??
                        new List<GameSignature>();
                response.SignatureList = sigs;

                // Clears the cache once this page reaches the end. Example: 40 entries at offset
                // 32 give 8 signatures, and 32 + 8 >= 40 sets mglCache to null. An offset past the
                // end also clears it, since the page is empty and the offset alone already exceeds
                // the count.
                if (offset + sigs.Count >= list.Count)
                {
                    this.mglCache = null;
                }
            }
            catch (Exception e)
            {
                this.logger?.Error("Error getting partial master game list", e);
                // Any failure, including the file load, returns an empty response without client
                // id or Info. Null is returned only when the client is missing.
                response = new PartialGameSignatureList();
            }

            return response;
        }

        /// <summary>
        /// Same single-page scheme as GetMasterGameListPartialFromGzFile, with the same reload and
        /// clear rules on mglCache, but the list is loaded by the manager's XML-file reader.
        /// </summary>
        public PartialGameSignatureList GetMasterGameListPartialFromXmlFile(int offset, string filePath)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            PartialGameSignatureList response;
            try
            {
                if (offset == 0 || this.mglCache == null ||
                    !this.mglCache.SignatureList.Any())
                {
                    this.mglCache = this.gameListAndSettingsManager.GetMasterGameListFromXmlFile(filePath) ??
                                         new GameSignatureList();
                }
                var list = this.mglCache.SignatureList;
                var info = this.mglCache.Info;

                response = new PartialGameSignatureList(clientInstance.Id, info);
                response.Offset = offset;
                response.TotalSize = list.Count;
                var sigs = Enumerable.Skip(list, offset)
                        .Take(MaxGameListSize)
                       .ToList() ??
                        new List<GameSignature>();
                response.SignatureList = sigs;

                // Example: 20 entries at offset 16 give 4 signatures, and 16 + 4 >= 20 drops the
                // cache.
                if (offset + sigs.Count >= list.Count)
                {
                    this.mglCache = null;
                }
            }
            catch (Exception e)
            {
                this.logger?.Error("Error getting partial master game list", e);
                response = new PartialGameSignatureList();
            }

            return response;
        }

        /// <summary>
        /// Maps a null version from the manager to an empty string; no client lookup is needed.
        /// </summary>
        public string GetMasterGameListVersion()
        {
            var version = this.gameListAndSettingsManager.GetMasterGameListVersion();
            return string.IsNullOrEmpty(version) ? string.Empty : version;
        }

        /// <summary>
        /// Returns null with no registered client; otherwise the manager's list for the caller's
        /// id.
        /// </summary>
        public List<GameSettings> GetMostPlayedGames()
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetMostPlayedGames(clientInstance.Id);
        }

        /// <summary>
        /// Passes the caller's AppName to the manager as well as its client id.
        /// </summary>
        public GameAttributeState GetOverlayState(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameAttributeState.NOT_FOUND;
            }

            return this.gameListAndSettingsManager.GetOverlayState(gameInfo, clientInstance.Id, clientInstance.AppName);
        }

        /// <summary>
        /// Looks up overlay support for an entry Guid and game id under the caller's client id; a
        /// missing client gives NOT_FOUND.
        /// </summary>
        public GameAttributeOption GetOverlaySupportOption(Guid entryGuid, string gameId)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameAttributeOption.NOT_FOUND;
            }

            return this.gameListAndSettingsManager.GetOverlaySupportOption(entryGuid, gameId, clientInstance.Id);
        }

        /// <summary>
        /// maxNumberOfEntries is passed to the manager unchanged, and null is returned when the
        /// caller is not registered.
        /// </summary>
        public List<GameLastPlayedInfo> GetRecentPlayedGames(int maxNumberOfEntries)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return null;
            }

            return this.gameListAndSettingsManager.GetRecentPlayedGames(clientInstance.Id, maxNumberOfEntries);
        }

        /// <summary>
        /// Reports the version of the assembly that contains this hub, writing it to the console as
        /// well as returning it.
        /// </summary>
        public string GetServiceVersion()
        {
            Console.WriteLine("GetServiceVersion:" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// A missing client reports 0, as GetUserTotalGameplayCount does.
        /// </summary>
        public int GetTotalPlayedTime(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return 0;
            }

            return this.gameListAndSettingsManager.GetUserTotalPlayedTime(gameInfo, clientInstance.Id);
        }

        /// <summary>
        /// Streams the caller's user game list with the same chunking, fallbacks and reused
        /// response object as GetLocalGameListPartial. The manager's cached list is requested with
        /// its second argument set to true.
        /// </summary>
        public async IAsyncEnumerable<PartialGameSignatureList> GetUserGameListPartial(int offset)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                yield return null;
                yield break;
            }

            var response = new PartialGameSignatureList();

            var fullList = new List<GameSignature>();
            try
            {
                fullList = await Task.Run(
                               () => this.gameListAndSettingsManager.GetUserGameListCached(clientInstance.Id, true));
            }
            catch (Exception e)
            {
                this.logger?.Error("Error getting partial user game list", e);
                response = new PartialGameSignatureList();
            }

            response = new PartialGameSignatureList(clientInstance.Id);
            response.Offset = offset;
            response.TotalSize = fullList?.Count ?? 0;
            response.SignatureList = new List<GameSignature>();
            do
            {
                var take = fullList?.Skip(offset).Take(MaxGameListSize).ToList();
                var sigs = take ?? new List<GameSignature>();
                offset += sigs.Count;
                response.SignatureList = sigs;

                yield return response;
            }
            while (response.TotalSize > offset && response.SignatureList.Count > 0);
        }

        public DateTime GetUserLastInteractTime(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return default(DateTime);
            }

            return this.gameListAndSettingsManager.GetUserLastInteractTime(gameInfo, clientInstance.Id);
        }

        public string GetUserLaunchParameters(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return string.Empty;
            }

            var launchParams = this.gameListAndSettingsManager.GetUserLaunchParameters(gameInfo, clientInstance.Id);
            return string.IsNullOrEmpty(launchParams) ? string.Empty : launchParams;
        }

        public int GetUserTotalGameplayCount(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return 0;
            }

            return this.gameListAndSettingsManager.GetUserTotalGameplayCount(gameInfo, clientInstance.Id);
        }

        /// <summary>
        /// Unlike the other streams here, a missing client yields an empty list instead of null.
        /// The manager call itself takes no client id.
        /// </summary>
        public async IAsyncEnumerable<List<UwpAppInfo>> GetUwpApps()
        {
            if (this.GetClientInstance() == null)
            {
                this.logger?.Error("Client instance is null");
                yield return new List<UwpAppInfo>();
                yield break;
            }

            var status = await Task.Run(() => this.gameListAndSettingsManager.GetUwpApps());
            yield return status;
        }

        /// <summary>
        /// Maps a missing client and a null or empty directory to an empty string.
        /// </summary>
        public string GetWorkingDirectory(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return string.Empty;
            }

            var workingDirectory = this.gameListAndSettingsManager.GetWorkingDirectory(gameInfo, clientInstance.Id);
            return string.IsNullOrEmpty(workingDirectory) ? string.Empty : workingDirectory;
        }

        /// <summary>
        /// IsScanning and StopScan do not look up a client, so they act on the scanner whether or
        /// not the connection has registered.
        /// </summary>
        public bool IsScanning()
        {
            return this.gameScannerManager.IsScanning();
        }

        /// <summary>
        /// Exceptions from the proxy are not caught here, so they reach the caller, unlike in
        /// AddGameInfoAsync.
        /// </summary>
        public async Task<PushToProductionUploadResult> PushGameInfoToProductionAsync(
            string username,
            string password,
            Guid gameGuid)
        {
            return await this.egidProxyApi.PushStagingToProductionAsync(username, password, gameGuid);
        }

        /// <summary>
        /// Removes the signature from the caller's local list and returns the manager's code; a
        /// missing client gives GS_FAILED.
        /// </summary>
        public GameScannerErrorCode RemoveGameInLocalGamelist(GameSignature signature)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.RemoveGameInLocalGameList(signature, clientInstance.Id);
        }

        public GameScannerErrorCode RemoveGameInUserGameList(GameSignature signature)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.RemoveGameInUserGameList(signature, clientInstance.Id);
        }

        public GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.RemoveGameSettings(gameInfo, clientInstance.Id);
        }

        /// <summary>
        /// Stores the alias for the caller; GetAlias later reads it back and turns null into an
        /// empty string.
        /// </summary>
        public GameScannerErrorCode SetAlias(GameInfo gameInfo, string alias)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetAlias(gameInfo, alias, clientInstance.Id);
        }

        public GameScannerErrorCode SetFavoriteState(GameInfo gameInfo, bool newState)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetFavoriteState(gameInfo, newState, clientInstance.Id);
        }

        public GameScannerErrorCode SetGameColor(GameInfo gameInfo, string gameColor)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetGameColor(gameInfo, gameColor, clientInstance.Id);
        }

        public GameScannerErrorCode SetHiddenState(GameInfo gameInfo, bool newState)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetHiddenState(gameInfo, newState, clientInstance.Id);
        }

        public GameScannerErrorCode SetHWBoostState(GameInfo gameInfo, bool newState)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetHWBoostState(gameInfo, newState, clientInstance.Id);
        }

        /// <summary>
        /// Passes AppName with the client id, matching GetOverlayState.
        /// </summary>
        public GameScannerErrorCode SetOverlayState(GameInfo gameInfo, bool newState)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetOverlayState(gameInfo, newState, clientInstance.Id,
                clientInstance.AppName);
        }

        public GameScannerErrorCode SetUserLaunchParameters(GameInfo gameInfo, string newLaunchParams)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetUserLaunchParameters(gameInfo, newLaunchParams, clientInstance.Id);
        }

        /// <summary>
        /// A missing client returns GS_FAILED without logging, as UpdateDisplayIcon does.
        /// </summary>
        public GameScannerErrorCode SetWorkingDirectory(GameInfo gameInfo, string workingDirectory)
        {
            var clientInstance = this.GetClientInstance();

            if (clientInstance == null)
            {
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.SetWorkingDirectory(gameInfo, workingDirectory, clientInstance.Id);
        }

        /// <summary>
        /// Starts a scan for the caller's client id. A missing client or an exception from the
        /// scanner gives GS_FAILED. Progress goes to both the logger and the console.
        /// </summary>
        public GameScannerErrorCode StartScan()
        {
            this.logger?.Debug("(GS_START_SCAN): Starting...");
            Console.WriteLine("(GS_START_SCAN): Starting...");
            var clientInstance = this.GetClientInstance();

            GameScannerErrorCode status;
            if (clientInstance != null)
            {
                try
                {
                    // SystemId is read only to put it in the debug log; the scan call does not
                    // receive it.
                    var useSid = this.gameListAndSettingsManager.SystemId;
                    this.logger?.Debug("Scanning using SID: " + useSid);
                    status = this.gameScannerManager.StartScan(clientInstance.Id);
                    Console.WriteLine($"Scanning using status: {status}");
                }
                catch (Exception e)
                {
                    status = GameScannerErrorCode.GS_FAILED;
                    this.logger?.Error("(GS_START_SCAN): Calling StartScan threw an exception", e);
                    Console.WriteLine("(GS_START_SCAN): Calling StartScan threw an exception", e);
                }
            }
            else
            {
                status = GameScannerErrorCode.GS_FAILED;
            }

            this.logger?.Debug("(GS_START_SCAN): Ending...");
            Console.WriteLine("(GS_START_SCAN): Ending...");
            return status;
        }

        public GameScannerErrorCode StopScan()
        {
            return this.gameScannerManager.StopScan();
        }

        public GameScannerErrorCode UpdateDisplayIcon(GameInfo gameInfo, string path)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.UpdateDisplayIcon(gameInfo, path, clientInstance.Id);
        }

        /// <summary>
        /// Forwards the update to the proxy with the given account type; exceptions are not caught
        /// and reach the caller.
        /// </summary>
        public async Task<GameInfoUploadResult> UpdateGameInfo(string username, string password, GameSignature gameInfo, EgidAccountType accountType)
        {
            return await this.egidProxyApi.UpdateGameInfoAsync(username, password, gameInfo, accountType);
        }

        /// <summary>
        /// Updates alias, launch parameters and overlay state in one manager call, passing AppName
        /// as the overlay methods do.
        /// </summary>
        public GameScannerErrorCode UpdateGameParameters(GameInfo gameInfo, string newAlias, string newLaunchParams, bool newOverlayState)
        {
            var clientInstance = this.GetClientInstance();
            if (clientInstance == null)
            {
                this.logger?.Error("Client instance is null");
                return GameScannerErrorCode.GS_FAILED;
            }

            return this.gameListAndSettingsManager.UpdateGameParameters(gameInfo, newAlias, newLaunchParams, newOverlayState, clientInstance.Id, clientInstance.AppName);
        }

        /// <summary>
        /// Links the current connection to a client instance and returns that instance's session
        /// number. The factory builds a new instance on every call, but GetOrAdd keeps an existing
        /// entry for the connection, and the new one is then discarded. A non-empty id overwrites
        /// the stored Id, AppName and ClientVersion, so calling again re-registers the connection.
        /// </summary>
        protected virtual int AssociateUser(string appName, string id, int clientVersion)
        {
            var instanceNumber = 0;
            // A null Context or connection id leaves the result at 0 and adds no map entry.
            var connectionId = this.Context?.ConnectionId;

            // The id is passed through PathExtensions.FixPathTraversal before the instance is
            // created or updated with it.
            id = PathExtensions.FixPathTraversal(id);

            if (connectionId != null)
            {
                try
                {
                    var newItem = this.clientInstanceFactory.Create(appName, id, clientVersion);
                    var clientInstance = UserIdMap.GetOrAdd(connectionId, newItem);

                    // With an empty id, the fields stay as the instance already has them, whether
                    // it was just created or registered earlier.
                    if (!string.IsNullOrEmpty(id))
                    {
                        clientInstance.Id = id;
                        clientInstance.AppName = appName;
                        clientInstance.ClientVersion = clientVersion;
                    }

                    instanceNumber = clientInstance.SessionNumber;
                }
                catch (Exception e)
                {
                    // Creation or lookup failures are logged as fatal and the method returns 0
                    // instead of throwing.
                    this.logger?.Fatal($"Exception associating user ID {id}", e);
                }
            }

            return instanceNumber;
        }

        /// <summary>
        /// Finds the instance registered for the current connection. A missing entry gives null
        /// through TryGetValue's out value. A null connection id, or an exception such as a null
        /// Context, also gives null, and the exception is logged as fatal.
        /// </summary>
        protected virtual IGameManagerServiceSignalRClientInstance GetClientInstance()
        {
            IGameManagerServiceSignalRClientInstance clientInstance;
            try
            {
                var currentSession = this.Context.ConnectionId;
                if (currentSession != null)
                {
                    UserIdMap.TryGetValue(currentSession, out clientInstance);
                }
                else
                {

                    clientInstance = null;
                }
            }
            catch (Exception e)
            {
                clientInstance = null;
                Console.WriteLine("Exception getting client instance from current session:" + e.Message);
                this.logger?.Fatal("Exception getting client instance from current session", e);
            }

            return clientInstance;
        }

        /// <summary>
        /// Writes a debug message to the logger when one is present.
        /// </summary>
        [DoNotObfuscate]
        protected void LogDebugMessage(string message)
        {
            this.logger?.Debug(message);
        }

        /// <summary>
        /// Drops the connection's entry from UserIdMap. TryRemove returns false and leaves removed
        /// null when there is no entry, for example when the client never registered. The debug
        /// line then shows empty ids and removed = False.
        /// </summary>
        private void RemoveClient()
        {
            var conId = this.Context.ConnectionId;
            if (conId != null)
            {
                try
                {
                    var toRemove = UserIdMap.TryRemove(conId, out var removed);
                    this.logger?.Debug($"Removing user: connectionId = {conId}, userId = {removed?.Id}, appName = {removed?.AppName}, removed = {toRemove}");
                }
                catch (Exception e)
                {
                    this.logger?.Error("Error removing user association with connectionId: " + conId, e);
                }
            }

        }

        /// <summary>
        /// Only logs the connection. No client instance is created here, so the client must still
        /// register its user id before per-client calls work.
        /// </summary>
        public override Task OnConnectedAsync()
        {
            this.logger?.Info($"{this.Context.UserIdentifier} is connected");
            return base.OnConnectedAsync();
        }

        /// <summary>
        /// Logs the disconnect at error level when it came with an exception and at debug level
        /// otherwise. It then removes the connection's map entry before handing on to the base hub,
        /// so the static map does not keep entries for closed connections.
        /// </summary>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            if (exception != null)
            {
                this.logger?.Error("Client disconnected with error: " + exception.Message, exception);
            }
            else
            {
                this.logger?.Debug("Client disconnected");
            }

            RemoveClient();

            return base.OnDisconnectedAsync(exception);
        }
    }
}
