/*
 * Declares the contract for the component that holds game lists and per-game settings, keyed by
 * user id. It covers a master list (with its version and info), a local list, a user list and
 * internal signatures, plus per-user settings such as alias, colour, favourite, hidden, overlay,
 * launch parameters and play statistics. Changes are announced through the events below rather
 * than returned to callers. Most write methods report a GameScannerErrorCode. Several reads and
 * writes come in pairs whose names differ only by a FromCache or Cached suffix, and
 * LoadGameSettingsCache and SaveGameSettingsCache move that settings cache per user.
 */
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameListAndSettingsManager
    {
        event EventHandler<GameSignatureEventArgs> GameFoundEvent;
        /// <summary>
        /// Carries a whole settings list together with the user id, so a handler learns which
        /// user's settings changed in one notification.
        /// </summary>
        event EventHandler<GameSettingsListWithUserIdEventArgs> GameSettingsUpdatedEvent;
        event EventHandler<GameSignatureListEventArgs> LocalGameListXmlUpdatedEvent;
        event EventHandler<GameSignatureUpdatedEventArgs> LocalGameSignatureUpdatedEvent;
        /// <summary>
        /// Unlike the local and user list events, this one carries only a path, not the parsed
        /// signatures.
        /// </summary>
        event EventHandler<GameListPathEventArgs> MasterGameListXmlUpdatedEvent;
        event EventHandler<GameSignatureListWithUserIdEventArgs> UserGameListXmlUpdatedEvent;
        event EventHandler<GameSignatureUpdatedEventArgs> UserGameSignatureUpdatedEvent;

        /// <summary>
        /// Keyed by entry Guid, so at most one signature is held per Guid.
        /// </summary>
        Dictionary<Guid, GameSignature> InternalGameSignatures { get; }
        String MachineId { get; }
        Dictionary<Guid, GameSignature> MasterGameListDictionary { get; }
        String SystemId { get; }
        /// <summary>
        /// Keyed by string and holding a list per key, unlike the Guid-keyed dictionaries above.
        /// </summary>
        Dictionary<String, List<GameSignature>> UserGameList { get; }

        /// <summary>
        /// Returns only a bool, so callers do not get the error code that the other Add methods
        /// report.
        /// </summary>
        bool AddDetectedGame(String exePath, String userId, Guid expectedEntryGuid);

        /// <summary>
        /// The MGL signature is optional and defaults to null when the caller has no master-list
        /// match to pass.
        /// </summary>
        GameScannerErrorCode AddGameToUserGameList(GameSignature signature, String userId, GameSignature mglSignature = null);

        /// <summary>
        /// Same inputs as AddGameToUserGameList, but also hands back the signature in a tuple next
        /// to the error code.
        /// </summary>
        Tuple<GameScannerErrorCode, GameSignature> AddGameToUserGameListReturnGS(GameSignature signature, String userId, GameSignature mglSignature = null);

        GameScannerErrorCode AddSteamUrlToUserGameList(String urlFilePath, String userId);

        GameScannerErrorCode AddUwpApp(UwpAppInfo uwpAppInfo, String userId);

        void CacheSteamAppInfo();

        GameScannerErrorCode ClearGameSettings(String userId);
        GameScannerErrorCode ClearLocalGameList(String userId);
        GameScannerErrorCode ClearUserGameList(String userId);
        GameScannerErrorCode ConfigSetSId(String sid);

        void ConfigSetUniqueUserId(String appName, String userId);

        /// <summary>
        /// Overload that also takes a client instance number, so one app name and user id can be
        /// registered for several instances.
        /// </summary>
        void ConfigSetUniqueUserId(String appName, String userId, Int32 clientInstance);

        GameScannerErrorCode Configure(String userId);

        void CurrentScanningGamesListAdd(GameSignature gameSignature);

        void CurrentScanningGamesListClear();

        void CurrentScanningGamesListInitialize();

        String ExpandPath(String inPath);

        void FixGameSettingsCacheColors(String userId, IDictionary<Guid, GameSignature> gamesList);

        String GetAlias(GameInfo gameInfo, String userId);

        HashSet<String> GetBlackList();

        IEnumerable<String> GetConnectedApps();

        String GetCurrentUserId();

        String GetDefaultColorFromExe(String exe);

        String GetDefaultColorFromGameSignature(GameSignature gameSignature);

        String GetDefaultColorFromImage(String imagePath);

        String GetDefaultColorFromSteamUrl(String url);

        GameAttributeState GetFavoriteState(GameInfo gameInfo, String userId);

        String GetGameColor(GameInfo gameInfo, String userId);

        String GetGameRender(GameInfo gameInfo, String userId);

        GameLastPlayedInfo GetGameHistory(GameInfo gameInfo, string userId);

        String GetGameInfoPath(String userId);

        GameSettings GetGameSettings(GameInfo gameInfo, String userId);

        /// <summary>
        /// The predicate overload returns a list, so several settings entries may satisfy matchFunc
        /// at once.
        /// </summary>
        List<GameSettings> GetGameSettings(GameInfo gameInfo, String userId, Func<GameSettings, bool> matchFunc);

        GameSettings GetGameSettingsFromCache(GameInfo gameInfo, String userId);

        List<GameSettings> GetGameSettingsFromCache(GameInfo gameInfo, String userId, Func<GameSettings, bool> matchFunc);

        GameSettingsList GetGameSettingsList(String userId);

        GameSettingsList GetGameSettingsListFromCache(String userId);

        GameSignature GetGameSignature(String gameId, String userId);

        /// <summary>
        /// Lookup by entry Guid; exePath is optional and defaults to null.
        /// </summary>
        GameSignature GetGameSignature(Guid entryGuid, String userId, String exePath = null);

        GameAttributeState GetHiddenState(GameInfo gameInfo, String userId);

        GameAttributeState GetHwBoostState(GameInfo gameInfo, String userId);

        String GetIconFolder(String userId);

        DateTime GetInteractTime(GameInfo gameInfo, String userId);

        GameLastPlayedInfo GetLastPlayedGame(String userId);

        List<GameSignature> GetLocalGameList(String userId);

        List<GameSignature> GetLocalGameListCached(String userId);

        GameSignatureList GetMasterGameList();

        GameSignatureList GetMasterGameListFromGzFile(String filePath);

        GameSignatureList GetMasterGameListFromXmlFile(String filePath);
        GameListInfo GetMasterGameListInfo();
        string GetMasterGameListVersion();

        List<GameSignature> GetMatchingGameSignatures(String userId, String exePath);

        List<GameSettings> GetMostPlayedGames(String userId);
        GameAttributeState GetOverlayState(GameInfo gameInfo, String userId, String appName);

        GameAttributeOption GetOverlaySupportOption(Guid entryGuid, String gameId, String userId);

        /// <summary>
        /// maxNumberOfEntries caps how many last-played records come back.
        /// </summary>
        List<GameLastPlayedInfo> GetRecentPlayedGames(string userId, int maxNumberOfEntries);

        List<GameSignatureWithPid> GetRunningGames(String userId);

        /// <summary>
        /// Task-returning form of GetRunningGames with the same input and result type.
        /// </summary>
        Task<List<GameSignatureWithPid>> GetRunningGamesAsync(String userId);

        /// <summary>
        /// removeMissingGames defaults to true, so callers must pass false explicitly to keep that
        /// default from applying.
        /// </summary>
        List<GameSignature> GetUserGameList(String userId, Boolean removeMissingGames = true);

        List<GameSignature> GetUserGameListCached(String userId, Boolean removeMissingGames = true);

        DateTime GetUserLastInteractTime(GameInfo gameInfo, String userId);

        String GetUserLaunchParameters(GameInfo gameInfo, String userId);

        Int32 GetUserTotalGameplayCount(GameInfo gameInfo, String userId);

        Int32 GetUserTotalPlayedTime(GameInfo gameInfo, String userId);

        List<UwpAppInfo> GetUwpApps();

        String GetVersion();

        String GetWorkingDirectory(GameInfo gameInfo, String userId);

        String GetXmlFilename(GameListType gameListType, Boolean fullPath, String userId);

        String GetXmlFolder(GameListType gameListType, String userId);

        String GetGameLaunchPath(GameSignature gameSignature, string userId);

        void Initialize();

        void LoadGameSettingsCache(String userId);

        GameScannerErrorCode RemoveGameInLocalGameList(GameSignature signature, String userId);

        GameScannerErrorCode RemoveGameInUserGameList(GameSignature signature, String userId);

        GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo, String userId);

        /// <summary>
        /// Removes only the settings entries that matchFunc accepts, mirroring the predicate
        /// overload of GetGameSettings.
        /// </summary>
        GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo, String userId, Func<GameSettings, bool> matchFunc);

        GameScannerErrorCode RemoveGameSettingsFromCache(GameInfo gameInfo, String userId);

        GameScannerErrorCode RemoveGameSettingsFromCache(GameInfo gameInfo, String userId, Func<GameSettings, bool> matchFunc);

        GameScannerErrorCode SaveExtendedLocalGameList(String userId, List<GameSignature> internalGamesList);
        void SaveGameSettingsCache(String userId);
        GameScannerErrorCode SaveLocalGameList(String userId);
        GameScannerErrorCode SaveLocalGameList(String userId, List<GameSignature> internalGamesList);
        GameScannerErrorCode SetAlias(GameInfo gameInfo, String alias, String userId);
        GameScannerErrorCode SetFavoriteState(GameInfo gameInfo, Boolean newState, String userId);

        GameScannerErrorCode SetGameColor(GameInfo gameInfo, String gameColor, String userId);

        void SetGameScannerState(IGameScannerState state);

        /// <summary>
        /// Two flags control notification: signal, and notifySettingsChanged, which defaults to
        /// true.
        /// </summary>
        GameScannerErrorCode SetGameSettings(GameSignature.GameAttribute gameAttribute, GameSettings newSettings, bool signal, String userId, bool notifySettingsChanged = true);

        GameScannerErrorCode SetGameSettingsCache(GameSettings newSettings, String userId);

        GameScannerErrorCode SetHiddenState(GameInfo gameInfo, Boolean newState, String userId);

        GameScannerErrorCode SetHWBoostState(GameInfo gameInfo, Boolean newState, String userId);

        GameScannerErrorCode SetInteractTime(GameInfo gameInfo, DateTime dateTime, String userId);

        GameScannerErrorCode SetLastPlayedGame(GameInfo gameInfo, DateTime dateTime, string userId);

        void SetLocalGameList(List<GameSignature> gameSignatures, String userId);

        GameScannerErrorCode SetOverlayState(GameInfo gameInfo, Boolean newState, String userId, String appName);

        GameScannerErrorCode SetUserLastInteractTime(GameInfo gameInfo, DateTime dateTime, String userId);

        /// <summary>
        /// Overload that lets the caller set notifySettingsChanged explicitly; the shorter overload
        /// takes no such flag.
        /// </summary>
        GameScannerErrorCode SetUserLastInteractTime(GameInfo gameInfo, DateTime dateTime, String userId, Boolean notifySettingsChanged);

        GameScannerErrorCode SetUserLaunchParameters(GameInfo gameInfo, String newLaunchParams, String userId);

        GameScannerErrorCode SetUserTotalGameplayCount(GameInfo gameInfo, Int32 count, String userId);

        GameScannerErrorCode SetUserTotalGameplayCount(GameInfo gameInfo, Int32 count, String userId, Boolean notifySettingsChanged);

        GameScannerErrorCode SetUserTotalPlayedTime(GameInfo gameInfo, Int32 minutes, String userId);

        /// <summary>
        /// As with the interact-time overloads, this one adds an explicit notifySettingsChanged
        /// flag.
        /// </summary>
        GameScannerErrorCode SetUserTotalPlayedTime(GameInfo gameInfo, Int32 seconds, String userId, Boolean notifySettingsChanged);

        GameScannerErrorCode SetWorkingDirectory(GameInfo gameInfo, String workingDirectory, String userId);

        void Unregister();

        GameScannerErrorCode UpdateDisplayIcon(GameInfo gameInfo, String path, String userId);

        GameScannerErrorCode UpdateGameParameters(GameInfo gameInfo, String newAlias, String newLaunchParams, Boolean newOverlayState, String userId, String appName);

        GameScannerErrorCode UpdateGameSignatureLaunchExe(GameSignature gameSignature, String exePath, String userId);

        void UpdateLeagueOfLegendsPath();

        String GetSafeUserId(String userId);
    }
}
