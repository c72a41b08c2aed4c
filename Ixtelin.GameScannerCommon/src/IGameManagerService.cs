using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Ixtelin.GameScannerCommon.Common;


namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// The interface defining the API calls and values to be exposed via the game scanner service,
    /// and handle connection.
    /// </summary>
    public interface IGameManagerService
    {
        /// <summary>
        /// Manually add a signature/game to gamelist, since there is no corresponding entry in masterlist,
        /// We will search according to the exe given. Game signature can be unpatched.
        /// </summary>
        /// <param name="exePath"></param>
        GameScannerErrorCode AddDetectedGame(string exePath);

        /// <summary>
        /// Uploads one entry with the account credentials and reports the outcome as an
        /// EgidUploadStatus rather than by throwing.
        /// </summary>
        Task<EgidUploadStatus> AddGameInfoAsync(string username, string password, GameSignature gameInfo, EgidAccountType accountType);

        /// <summary>
        /// Add single entry to usergamelist, returns status
        /// </summary>
        /// <param name="signature"></param>
        GameScannerErrorCode AddGameToUserGameList(GameSignature signature);

        /// <summary>
        /// Same as AddGameToUserGameList, but also returns the signature as it was stored so the
        /// caller can use it afterwards.
        /// </summary>
        Tuple<GameScannerErrorCode, GameSignature> AddGameToUserGameListReturnGS(GameSignature signature);

        /// <summary>
        /// Manually add a signature/game to UserGameList Traverse method will be used
        /// </summary>
        /// <param name="uwpAppInfo"></param>
        GameScannerErrorCode AddUwpApp(UwpAppInfo uwpAppInfo);

        /// <summary>
        /// Removes all per-game user settings; the returned code tells whether this succeeded.
        /// </summary>
        GameScannerErrorCode ClearGameSettings();

        /// <summary>
        /// Removes all XML files containing the local game list from disk.
        /// </summary>
        GameScannerErrorCode ClearLocalGameList();

        /// <summary>
        /// Removes the user game lists from the app folder
        /// </summary>
        GameScannerErrorCode ClearUserGameList();

        /// <summary>
        /// Sets the unique user id for the named app together with the client version making the
        /// call.
        /// </summary>
        GameScannerErrorCode ConfigSetUniqueUserIdWithClientVersion(string appName, String id, int clientVersion);

        /// <summary>
        /// Streams progress states while the newest master game list downloads; enumerate it to the
        /// end to see the final state.
        /// </summary>
        IAsyncEnumerable<EgidDownloadStatus> DownloadLatestMasterGameList();

        /// <summary>
        /// Pages through production game info. limit is the page size and offset is unsigned, so it
        /// can never be negative.
        /// </summary>
        IAsyncEnumerable<GameInfoCollectionDownloadResult> DownloadProductionGameInfo(string username, string password, int limit, uint offset, string filter);

        /// <summary>
        /// Staging counterpart of DownloadProductionGameInfo with the same paging arguments.
        /// </summary>
        IAsyncEnumerable<GameInfoCollectionDownloadResult> DownloadStagingGameInfo(string username, string password,
            int limit, uint offset, string filter);

        /// <summary>
        /// Get current alias from game settings. If empty, return default (registry install name or steam url name).
        /// </summary>
        string GetAlias(GameInfo gameInfo);

        /// <summary>
        /// Returns grouped dictionary List of currently running games.
        /// For service to send a game started notification on receiving child process.
        /// This was created so that an app starting after a game can receive a game started notif.
        /// </summary>
        Task<List<GameSignatureWithPid>> GetCurrentRunningGamesListAsync();

        /// <summary>
        /// These four overloads each derive a default game color from a different source: an exe, a
        /// signature, an image file or a Steam url.
        /// </summary>
        string GetDefaultColorFromExe(string exe);

        string GetDefaultColorFromGameSignature(GameSignature gameSignature);

        string GetDefaultColorFromImage(string imagePath);

        string GetDefaultColorFromSteamUrl(string url);

        /// <summary>
        /// Favorite, hidden, hardware boost and overlay states come back as GameAttributeState, not
        /// bool, so a state other than on or off can be returned.
        /// </summary>
        GameAttributeState GetFavoriteState(GameInfo gameInfo);

        string GetGameColor(GameInfo gameInfo);

        /// <summary>
        /// Gets the render for a game from its game settings.
        /// </summary>
        string GetGameRender(GameInfo gameInfo);

        /// <summary>
        /// Get a corresponding game setting to a game. returns default if failed.
        /// No guarantee if this entry will also be included inigamesettings list since it may be stale data, or default data
        /// </summary>
        GameSettings GetGameSettings(GameInfo gameInfo);

        /// <summary>
        /// Returns the whole settings list, which may hold entries for games no longer in the user
        /// list.
        /// </summary>
        GameSettingsList GetGameSettingsList();

        /// <summary>
        /// Looks up a signature by entry guid.
        /// </summary>
        GameSignature GetGameSignature(Guid entryGuid);

        GameAttributeState GetHiddenState(GameInfo gameInfo);

        GameAttributeState GetHwBoostState(GameInfo gameInfo);

        /// <summary>
        /// Retrieve this user's last interaction time for this game
        /// </summary>
        DateTime GetInteractTime(GameInfo gameInfo);

        /// <summary>
        /// Retrieve the last played game. Side effect: If name is empty, use default.
        /// </summary>
        GameLastPlayedInfo GetLastPlayedGame();

        /// <summary>
        /// Returns a portion of the local game list (partial list to support very large game list)
        /// Use this API to retrieve local games detected in the system. This is filtered based on the user's settings (This is not
        /// the full non-filtered local game list) This includes (but not limited to) games detected after StartScan and is persisted
        /// on disk.
        /// </summary>
        /// <param name="offset">The offset to the local game list.</param>
        /// <returns>IAsyncEnumerable Enumerable of GameSignature that will be returned when enumerating</returns>
        IAsyncEnumerable<PartialGameSignatureList> GetLocalGameListPartial(int offset);

        /// <summary>
        /// Pages through a master list read from a gzip file instead of the service's current list.
        /// </summary>
        PartialGameSignatureList GetMasterGameListPartialFromGzFile(int offset, string filePath);

        /// <summary>
        /// Same as the gzip version, but reads a plain xml file.
        /// </summary>
        PartialGameSignatureList GetMasterGameListPartialFromXmlFile(int offset, string filePath);

        /// <summary>
        /// Returns a portion of the master game list given with a specified offset
        /// Game list is a master game list (filtered out incompatible games,  add  additional entries)
        /// This API is mainly retained for game managers so that it includes all the game signatures that the scanner can detect.
        /// If the caller wants to have a list of detected games, please use  GetUserGameListPartial APIs
        /// </summary>
        IAsyncEnumerable<PartialGameSignatureList> GetMasterGameListPartial(int offset);

        /// <summary>
        /// Returns the version of the master game list xml
        /// It also reloads the master game list xml from disk and updates the service state
        /// </summary>
        string GetMasterGameListVersion();

        /// <summary>
        /// Get List of most played games, obtain indefinitely.
        /// </summary>
        List<GameSettings> GetMostPlayedGames();

        /// <summary>
        /// Gets the user's overlay state for this game.
        /// </summary>
        GameAttributeState GetOverlayState(GameInfo gameInfo);

        /// <summary>
        /// Gets the overlay support option for an entry, identified by both its guid and its game
        /// id.
        /// </summary>
        GameAttributeOption GetOverlaySupportOption(Guid entryGuid, string gameId);

        /// <summary>
        /// Check game settings to get last played list. Eliminate all entries not in userList
        /// Guarantee the length of the retrieved list by attempting to insert default games.
        /// This function may also return an empty list
        /// </summary>
        /// <param name="maxNumberOfEntries">Returns a max of this many games</param>
        List<GameLastPlayedInfo> GetRecentPlayedGames(int maxNumberOfEntries);

        /// <summary>
        /// Returns the running service's version string.
        /// </summary>
        string GetServiceVersion();

        /// <summary>
        /// Total play time recorded for the game; the unit is not fixed by this contract.
        /// </summary>
        int GetTotalPlayedTime(GameInfo gameInfo);

        /// <summary>
        /// Returns a portion of the user game list (partial list to support very large game list) This API is mainly for game
        /// manager to retrieve game signatures that are available on local system and does not include unavailable game signatures
        /// such as those pending patching.
        /// </summary>
        /// <param name="offset">The offset to the local game list.</param>
        /// <returns>IAsyncEnumerable Enumerable of GameSignature that will be returned when enumerating</returns>
        IAsyncEnumerable<PartialGameSignatureList> GetUserGameListPartial(int offset);

        /// <summary>
        /// Gets the last interaction time stored in this user's settings.
        /// </summary>
        DateTime GetUserLastInteractTime(GameInfo gameInfo);

        /// <summary>
        /// Gets the launch parameters the user set; these apply on top of the signature's own.
        /// </summary>
        string GetUserLaunchParameters(GameInfo gameInfo);

        /// <summary>
        /// Number of times this user has played the game.
        /// </summary>
        int GetUserTotalGameplayCount(GameInfo gameInfo);

        /// <summary>
        /// Returns full list of all detected UWP Games
        /// </summary>
        IAsyncEnumerable<List<UwpAppInfo>> GetUwpApps();

        /// <summary>
        /// Gets the working directory the user set for launching this game.
        /// </summary>
        string GetWorkingDirectory(GameInfo gameInfo);

        /// <summary>
        /// Check if service is currently scanning
        /// </summary>
        bool IsScanning();

        // ProductionPush
        Task<PushToProductionUploadResult> PushGameInfoToProductionAsync(string username, string password, Guid gameGuid);

        /// <summary>
        /// Delete a game signature from local game list
        /// </summary>
        /// <param name="signature"></param>
        GameScannerErrorCode RemoveGameInLocalGamelist(GameSignature signature);

        /// <summary>
        /// Removes a signature from the user game list only; the local list is left as it is.
        /// </summary>
        GameScannerErrorCode RemoveGameInUserGameList(GameSignature signature);

        /// <summary>
        /// Removes the stored settings for one game.
        /// </summary>
        GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo);

        /// <summary>
        /// The setters below each change one field of the game's settings and report the result as
        /// an error code.
        /// </summary>
        GameScannerErrorCode SetAlias(GameInfo gameInfo, string alias);

        GameScannerErrorCode SetFavoriteState(GameInfo gameInfo, bool newState);

        GameScannerErrorCode SetGameColor(GameInfo gameInfo, string gameColor);

        GameScannerErrorCode SetHiddenState(GameInfo gameInfo, bool newState);

        GameScannerErrorCode SetHWBoostState(GameInfo gameInfo, bool newState);

        GameScannerErrorCode SetOverlayState(GameInfo gameInfo, bool newState);

        /// <summary>
        /// Replaces the user's launch parameters for this game.
        /// </summary>
        GameScannerErrorCode SetUserLaunchParameters(GameInfo gameInfo, string newLaunchParams);

        /// <summary>
        /// Sets the working directory to use when launching this game.
        /// </summary>
        GameScannerErrorCode SetWorkingDirectory(GameInfo gameInfo, string workingDirectory);

        /// <summary>
        /// Starts a scan; call IsScanning to know whether one is already running.
        /// </summary>
        GameScannerErrorCode StartScan();

        /// <summary>
        /// Stops a running scan.
        /// </summary>
        GameScannerErrorCode StopScan();

        /// <summary>
        /// Sets the display icon path for the game.
        /// </summary>
        GameScannerErrorCode UpdateDisplayIcon(GameInfo gameInfo, string path);

        // GameManager UpdateChecker
        Task<GameInfoUploadResult> UpdateGameInfo(string username, string password, GameSignature gameInfo, EgidAccountType accountType);

        /// <summary>
        /// Updates alias, launch parameters and overlay state in one call, giving a single error
        /// code for all three.
        /// </summary>
        GameScannerErrorCode UpdateGameParameters(GameInfo gameInfo, string newAlias, string newLaunchParams, bool newOverlayState);
    }
}
