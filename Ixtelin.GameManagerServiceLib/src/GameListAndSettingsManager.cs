/*
 * Keeps per-user game lists and game settings for the game manager service. It holds an in-memory
 * master list of known game signatures, local and user game lists cached by lowercased user id,
 * and encrypted XML files under the user's application support folder. Callers register a user
 * through ConfigSetUniqueUserId, which maps the id to a data folder, imports and loads that user's
 * lists and records the last user. Later calls such as AddDetectedGame, AddUwpApp and the Clear
 * methods read or rewrite those lists. Each store has its own ReaderWriterLockSlim, and changes
 * are followed by notifications and a refresh of the game process manager, which holds a reference
 * back to this object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using log4net;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        public event EventHandler<GameSignatureEventArgs> GameFoundEvent;
        public event EventHandler<GameSettingsListWithUserIdEventArgs> GameSettingsUpdatedEvent;
        public event EventHandler<GameSignatureListEventArgs> LocalGameListXmlUpdatedEvent;
        public event EventHandler<GameSignatureUpdatedEventArgs> LocalGameSignatureUpdatedEvent;
        public event EventHandler<GameListPathEventArgs> MasterGameListXmlUpdatedEvent;
        public event EventHandler<GameSignatureListWithUserIdEventArgs> UserGameListXmlUpdatedEvent;
        public event EventHandler<GameSignatureUpdatedEventArgs> UserGameSignatureUpdatedEvent;

        /// <summary>
        /// Returns the dictionary instance this class uses rather than a copy, so callers see and
        /// can change the same entries.
        /// </summary>
        public Dictionary<Guid, GameSignature> InternalGameSignatures => internalGameSignatures;

        public string MachineId
        {
            get => machineId;
        }
           
        public Dictionary<Guid, GameSignature> MasterGameListDictionary { get; private set; }

        public string SystemId
        {
            // Set by ConfigSetSId once the id is found under the registry's users hive;
            // AddDetectedGame passes it when listing installed UWP apps.
            get => systemId;
        }

        /// <summary>
        /// Cached user game lists, keyed by lowercased safe user id with a case-insensitive
        /// comparer; a key may map to null, which the methods here treat as an empty list.
        /// </summary>
        public Dictionary<string, List<GameSignature>> UserGameList { get; }

        private readonly IGameProcessManager gameProcessManager;

        private readonly IIconExtractorFacade iconExtractorFacade;

        /// <summary>
        /// Cached local game lists, keyed the same way as UserGameList; ClearLocalGameList empties
        /// a cached list in place rather than replacing it.
        /// </summary>
        private readonly Dictionary<string, List<GameSignature>> localGameLists;

        private readonly ILog logger;

        private readonly IManuallyAddedSourceManager manuallyAddedSourceManager;

        private readonly IProcessExtractor processExtractor;

        private readonly ISerializers serializers;

        private readonly ISteamCmdProcessor steamCmdProcessor;

        private readonly ISteamDataDeserializers steamDataDeserializers;

        private readonly ISteamHelper steamHelper;

        private readonly ISteamKitTwo steamKitTwo;

        private readonly IUplayConfigurationDataReader uplayConfigurationDataReader;

        private readonly IUwpHelper uwpHelper;

        private string baseDataFolder;

        private IBethesdaGamesReader bethesdaGamesReader;

        private HashSet<string> blackListedExes;

        /// <summary>
        /// App names seen by ConfigSetUniqueUserId, compared case-insensitively and added at most
        /// once each, under storageLockUserMapping.
        /// </summary>
        private HashSet<string> connectedApps;

        private HashSet<string> connectedUsers;

        private ConcurrentDictionary<Guid, GameSignature> currentScanningGames;

        private IEpicLauncherInstalledGamesReader epicLauncherInstalledGamesReader;

        private IMacAppReader macAppReader;

        private IGameScannerState gameScannerState;

        private Dictionary<string, GameSettingsList> gameSettingsListCache;

        private IGameSignatureHelper gameSignatureHelper;

        private Dictionary<Guid, GameSignature> internalGameSignatures;

        private string lastUserDataFolder;

        private string lastUserId;

        private string machineId;

        private string masterGameListDefaultPath;

        private FileSystemWatcher masterGameListFileSystemWatcher;

        private GameListInfo masterGameListInfo;

        private string masterGameListPath;

        private string masterGameListVersion;

        private DateTime masterGameListWriteTime;

        private IPathWrapper pathwrapper;

        /// <summary>
        /// Maps a lowercased user id to its data folder. ConfigSetUniqueUserId treats an id missing
        /// from this map as a new connection, which triggers import and loading of that user's
        /// lists. Guarded by storageLockUserMapping.
        /// </summary>
        private Dictionary<string, string> perUserDataFolders;

        private bool steamAppInfosCached;

        /// <summary>
        /// Each storageLock field guards one store. In this code Gsl is taken around game settings
        /// writes, Lgl around local lists, Ugl around user lists, Mgl around
        /// MasterGameListDictionary, and storageLockUserMapping around perUserDataFolders and
        /// connectedApps.
        /// </summary>
        private ReaderWriterLockSlim storageLockGhl;

        private ReaderWriterLockSlim storageLockGsl;

        private ReaderWriterLockSlim storageLockLgl;

        /// <summary>
        /// Created with recursion support, unlike the other locks, so a thread holding its read
        /// lock can enter it again; AddDetectedGame relies on this when it reads the master list a
        /// second time inside its outer read lock.
        /// </summary>
        private ReaderWriterLockSlim storageLockMgl;

        private ReaderWriterLockSlim storageLockUgl;

        private ReaderWriterLockSlim storageLockUserMapping;

        private string systemId;

        private ITwitchGamesDataReader twitchGamesDataReader;

        protected readonly string HashKeyForTypePlatformId = "HASH_KEY_PLATFORM_ID_PLACEHOLDER";
        protected readonly string HashKeyForTypeGameTitle = "HASH_KEY_GAME_TITLE_PLACEHOLDER";

        /// <summary>
        /// Copies every service out of the dependency bundle, creates the empty caches with
        /// case-insensitive user-id keys, and creates the locks. It then gives the process manager
        /// a back-reference and reads the black list as its last step.
        /// </summary>
        public GameListAndSettingsManager(IGameListAndSettingsManagerDependencies dependencies)
        {
            serializers = dependencies.Serializers;
            logger = dependencies.Logger;
            gameProcessManager = dependencies.GameProcessManager;
            iconExtractorFacade = dependencies.IconExtractorFacade;
            steamDataDeserializers = dependencies.SteamDataDeserializers;
            steamCmdProcessor = dependencies.SteamCmdProcessor;
            steamHelper = dependencies.SteamHelper;
            processExtractor = dependencies.ProcessExtractor;
            manuallyAddedSourceManager = dependencies.ManuallyAddedSourceManager;
            uwpHelper = dependencies.UwpHelper;
            uplayConfigurationDataReader = dependencies.UplayConfigurationDataReader;
            steamKitTwo = dependencies.SteamKitTwo;
            gameSignatureHelper = dependencies.GameSignatureHelper;
            pathwrapper = dependencies.PathWrapper;
            bethesdaGamesReader = dependencies.BethesdaGamesReader;
            epicLauncherInstalledGamesReader = dependencies.EpicLauncherInstalledGamesReader;
            macAppReader = dependencies.MacAppGamesReader;
            twitchGamesDataReader = dependencies.TwitchGamesDataReader;

            MasterGameListDictionary = new Dictionary<Guid, GameSignature>();
            localGameLists =
                new Dictionary<string, List<GameSignature>>(StringComparer.CurrentCultureIgnoreCase);
            UserGameList = new Dictionary<string, List<GameSignature>>(StringComparer.CurrentCultureIgnoreCase);
            gameSettingsListCache = new Dictionary<string, GameSettingsList>(StringComparer.CurrentCultureIgnoreCase);
            internalGameSignatures = new Dictionary<Guid, GameSignature>();
            // The master list default file and the base data folder sit side by side under the
            // same GameManager3 folder; ConfigSetUniqueUserId places each user's folder inside
            // baseDataFolder, named by the lowercased id.
            masterGameListDefaultPath = Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(),
                @"Ixtelin/GameManager3/MasterGameList.xml");
            baseDataFolder = Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(),
                @"Ixtelin/GameManager3/Data");
            perUserDataFolders = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            connectedApps = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            storageLockGsl = new ReaderWriterLockSlim();
            storageLockLgl = new ReaderWriterLockSlim();
            storageLockUgl = new ReaderWriterLockSlim();
            storageLockGhl = new ReaderWriterLockSlim();
            storageLockUserMapping = new ReaderWriterLockSlim();
            // The other five locks use the default no-recursion policy, so entering one again on a
            // thread that already holds it throws LockRecursionException.
            storageLockMgl = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

            // The process manager gets this instance; RefreshGameList is later called on it after
            // list changes.
            gameProcessManager.GameListAndSettingsManager = this;

            ReadBlackList();
        }

        /// <summary>
        /// Resolves a path that starts with %USERPROFILE%, in any case, to the first user folder
        /// where the file exists. A path without that leading token comes back unchanged. Null or
        /// empty input, a missing Users folder or no existing file all give an empty string.
        /// Example: %USERPROFILE%\Games\a.exe with the file present in C:\Users\Player gives
        /// C:\Users\Player\games\a.exe, because the rest of the path was lowercased before
        /// replacement.
        /// </summary>
        public static string GetPathInUserProfile(string exePath)
        {
            if (string.IsNullOrEmpty(exePath))
            {
                return string.Empty;
            }

            string lowerCaseExePath = exePath.ToLower();

            // IndexOf must be 0, so the token later in the path does not count, and this return
            // keeps the original casing of exePath.
            if (lowerCaseExePath.IndexOf("%userprofile%") != 0)
            {
                return exePath;
            }

            //Search user folders for %USERPROFILE%, ignore not existing user folders
            string userfolder = String.Format("{0}:\\Users", defaultUserProfile[0]);

            if (Directory.Exists(userfolder) == false)
            {
                return string.Empty;
            }

            // Directory enumeration order decides which profile wins when the file exists in more
            // than one.
            foreach (string dir in Directory.GetDirectories(userfolder))
            {
                string exeUserProfile = lowerCaseExePath.Replace("%userprofile%", dir);

                if (File.Exists(exeUserProfile))
                {
                    return exeUserProfile;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds a game found at exePath to the user's game list when it matches a master list entry
        /// and is not already in the user's local or user list. For a known expectedEntryGuid that
        /// is already listed, it updates that entry's launch exe instead. Returns true only when
        /// the add or update reports GS_SUCCESS. An invalid path, a running scan, no master match,
        /// an existing match with an empty GUID or any exception returns false.
        /// </summary>
        public bool AddDetectedGame(string exePath, string userId, Guid expectedEntryGuid)
        {
            bool hasAddedGame = false;
            // The check uses Directory.Exists, so the path must name an existing directory, not
            // only be non-empty.
            if (string.IsNullOrEmpty(exePath) || !Directory.Exists(exePath))
            {
                LogMessage("AddDetectedGame: Invalid exePath");
                return hasAddedGame;
            }

            // A null scanner state counts as not scanning; while a scan runs, nothing is added.
            if (gameScannerState != null && gameScannerState.IsScanning)
            {
                LogMessage("AddDetectedGame: Scan in progress");
                LogMessage("AddDetectedGame: exePath - " + exePath);
                return hasAddedGame;
            }

            string safeUserId = GetSafeUserId(userId);
            // Strips leading backslashes and question marks, so a prefixed path such as
            // \\?\C:\Games\x becomes C:\Games\x before matching.
            exePath = exePath.TrimStart('\\', '?');

            try
            {
                // Locks are taken in the order Lgl read, Ugl write, Mgl read. Lgl is released as
                // soon as the local list has been checked. The finally block releases whatever is
                // still held, checking IsReadLockHeld or IsWriteLockHeld first, so an early
                // release or an exception never causes a double exit.
                storageLockLgl.EnterReadLock();
                storageLockUgl.EnterWriteLock();
                storageLockMgl.EnterReadLock();
                GameSignature gameSignature = new GameSignature
                {
                    LaunchExe = exePath
                };
                string fileName;
                // A path that Path.GetFileName rejects leaves fileName empty, which makes both
                // match checks below false.
                try
                {
                    fileName = Path.GetFileName(gameSignature.LaunchExe);
                }
                catch (Exception ex)
                {
                    fileName = string.Empty;
                    LogMessage(string.Format("AddDetectedGame: Failed to get FileName ({0}) - {1}",
                        gameSignature.LaunchExe, ex.Message));
                }

                // A user with no cached list, or a cached null, is treated as having an empty
                // local list; the new list is not stored back into localGameLists.
                if (!localGameLists.TryGetValue(safeUserId.ToLower(), out var localGameSignatures))
                {
                    localGameSignatures = new List<GameSignature>();
                }

                if (localGameSignatures == null)
                {
                    localGameSignatures = new List<GameSignature>();
                }

                // An existing local entry counts as the same game if it has the expected GUID or
                // if any helper rule links its exes to the new launch exe, including an
                // alternative exe with the same file name. With an empty fileName the whole check
                // is false and no rule is evaluated.
                bool exeMatchingLocalGS =
                    !string.IsNullOrEmpty(fileName) && localGameSignatures.Any(s =>
                        s.EntryGUID == expectedEntryGuid
                        || gameSignatureHelper.IsLaunchExeOrUrlMatching(s, gameSignature)
                        || gameSignatureHelper.IsDefaultExesMatching(s, gameSignature)
                        || gameSignatureHelper.IsLaunchExeMatchingOtherDefaultAndRunningExes(gameSignature, s)
                        || gameSignatureHelper.IsLaunchExeMatchingOtherLaunchHelperExact(gameSignature, s) 
                        || gameSignatureHelper.GetMatchingAlternativeExe(s, fileName) != null);

                storageLockLgl.ExitReadLock();

                if (!UserGameList.TryGetValue(safeUserId.ToLower(), out var userGameSignatures))
                {
                    userGameSignatures = new List<GameSignature>();
                }

                if (userGameSignatures == null)
                {
                    userGameSignatures = new List<GameSignature>();
                }

                // Same rules as for the local list, applied to the user's own list while the Ugl
                // write lock is held.
                bool exeMatchingUserGS =
                    !string.IsNullOrEmpty(fileName) && userGameSignatures.Any(s =>
                        s.EntryGUID == expectedEntryGuid
                        || gameSignatureHelper.IsLaunchExeOrUrlMatching(s, gameSignature)
                        || gameSignatureHelper.IsDefaultExesMatching(s, gameSignature)
                        || gameSignatureHelper.IsLaunchExeMatchingOtherDefaultAndRunningExes(gameSignature, s)
                        || gameSignatureHelper.IsLaunchExeMatchingOtherLaunchHelperExact(gameSignature, s)
                        || gameSignatureHelper.GetMatchingAlternativeExe(s, fileName) != null);

                // Neither list knows the game, so a master list entry is needed to describe it;
                // without one, nothing is added and the result stays false.
                if (!exeMatchingLocalGS && !exeMatchingUserGS)
                {
                    GameSignature signatureWithMatchingPath;
                    // New game path
                    if (expectedEntryGuid == Guid.Empty)
                    {
                        try
                        {
                            // A second read on the recursion-enabled master lock. The outer read
                            // lock from the start of the try block is still held after this inner
                            // one is released, so the fallback search below still reads the master
                            // list under a lock.
                            storageLockMgl.EnterReadLock();
                            signatureWithMatchingPath = gameSignatureHelper.FindLaunchHelperMatch(gameSignature,
                                MasterGameListDictionary.Values.ToList());
                        }
                        catch (Exception e)
                        {
                            logger?.Error("Error finding Launch Helper match: " + e.Message, e);
                            signatureWithMatchingPath = null;
                        }
                        finally
                        {
                            if (storageLockMgl.IsReadLockHeld)
                            {
                                storageLockMgl.ExitReadLock();
                            }
                        }

                        // Fallback match: the master entry's default folder plus default exe must
                        // appear somewhere in the launch path. Entries without a default folder or
                        // default exe are skipped.
                        if (signatureWithMatchingPath == null)
                        {
                            signatureWithMatchingPath = MasterGameListDictionary.Values.FirstOrDefault(gs =>
                            {
                                if (string.IsNullOrEmpty(gameSignatureHelper.GetDefaultFolderArchIndependent(gs)) ||
                                    string.IsNullOrEmpty(gs.DefaultExe))
                                {
                                    return false;
                                }

                                string defaultPath;
                                // Remove %ProgramFiles% from defaultFolder and use %ProgramFiles% from installLoc instead.
                                if (gameSignatureHelper.GetDefaultFolderArchIndependent(gs).StartsWith("%ProgramFiles%"))
                                {
                                    // %ProgramFiles% is 14 characters. A default folder
                                    // %ProgramFiles%\Game\ with default exe game.exe gives
                                    // \Game\game.exe, which matches C:\Program Files
                                    // (x86)\Game\game.exe. Folder and exe are joined with no
                                    // separator added, so the match works only when the folder
                                    // value ends with one.
                                    defaultPath = string.Format("{0}{1}",
                                        gameSignatureHelper.GetDefaultFolderArchIndependent(gs).Remove(0, 14), gs.DefaultExe);
                                }
                                else
                                {
                                    defaultPath = string.Format("{0}{1}",
                                        gameSignatureHelper.GetDefaultFolderArchIndependent(gs), gs.DefaultExe);
                                }

                                // Both sides are uppercased, so case never affects this contains
                                // check; the %ProgramFiles% prefix test above is case-sensitive,
                                // though.
                                return gameSignature.LaunchExe.ToUpper().Contains(defaultPath.ToUpper());
                            });
                        }
                    }
                    else
                    {
                        // With a known GUID the master entry is taken directly, with no path
                        // matching, under the outer master read lock; an unknown GUID leaves it
                        // null and nothing is added.
                        MasterGameListDictionary.TryGetValue(expectedEntryGuid, out signatureWithMatchingPath);
                    }


                    // The master entry is added only if its GUID is in neither list, so a game
                    // already listed under another exe is not added a second time.
                    if (signatureWithMatchingPath != null
                        && userGameSignatures.All(g => g.EntryGUID != signatureWithMatchingPath.EntryGUID)
                        && localGameSignatures.All(g => g.EntryGUID != signatureWithMatchingPath.EntryGUID))
                    {
                        // For UWP entries GameInfo holds the package family name, as AddUwpApp
                        // stores it. It is matched case-insensitively against the installed apps
                        // for SystemId to take that app's logo as the icon.
                        if (signatureWithMatchingPath.SourceEx == GameSignature.GameSourceEx.UWP)
                        {
                            var uwpApp = uwpHelper.GetInstalledUwpApps(SystemId).FirstOrDefault(u =>
                                u.FamilyName.Equals(signatureWithMatchingPath.GameInfo,
                                    StringComparison.CurrentCultureIgnoreCase));
                            if (uwpApp != null)
                            {
                                gameSignature.DisplayIconPath = uwpApp.LogoPath;
                            }
                        }

                        // Released here so AddGameToUserGameList runs without this thread holding
                        // the non-recursive Ugl write lock; Lgl is already released, and only the
                        // Mgl read lock is still held.
                        if (storageLockUgl.IsWriteLockHeld)
                        {
                            storageLockUgl.ExitWriteLock();
                        }

                        // The signature passed on has only LaunchExe set, plus DisplayIconPath for
                        // UWP; the matched master entry is passed alongside it.
                        var addResult = AddGameToUserGameList(gameSignature, userId,
                            GameSignature.DetectMethod.MANUAL_CUSTOM_PATH, signatureWithMatchingPath);
                        if (addResult == GameScannerErrorCode.GS_SUCCESS)
                        {
                            hasAddedGame = true;
                        }
                        else
                        {
                            logger.Error(addResult);
                            hasAddedGame = false;
                        }
                    }
                }
                else if (expectedEntryGuid != Guid.Empty)
                {
                    // Update launch exe with new exe path when we are adding an existing gameSignature
                    var gs = exeMatchingLocalGS
                        ? localGameSignatures.FirstOrDefault(g => g.EntryGUID == expectedEntryGuid)
                        : userGameSignatures.FirstOrDefault(g => g.EntryGUID == expectedEntryGuid);
                    // When both lists matched, the local entry is used. Only a path that differs,
                    // ignoring case, triggers the update; the same path leaves the result false.
                    if (!exePath.Equals(gs?.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Same lock handoff as before the add: the update runs without the Ugl
                        // write lock held by this method.
                        if (storageLockUgl.IsWriteLockHeld)
                        {
                            storageLockUgl.ExitWriteLock();
                        }

                        hasAddedGame = UpdateGameSignatureLaunchExe(gs, exePath, userId) ==
                                       GameScannerErrorCode.GS_SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("AddDetectedGame threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (storageLockLgl.IsReadLockHeld)
                {
                    storageLockLgl.ExitReadLock();
                }

                if (storageLockUgl.IsWriteLockHeld)
                {
                    storageLockUgl.ExitWriteLock();
                }

                if (storageLockMgl.IsReadLockHeld)
                {
                    storageLockMgl.ExitReadLock();
                }
            }

            return hasAddedGame;
        }

        /// <summary>
        /// These overloads pass MANUAL as the detect method; the overloads that take a detect
        /// method do the work.
        /// </summary>
        public GameScannerErrorCode AddGameToUserGameList(GameSignature signature,
            string userId,
            GameSignature mglSignature = null)
        {
            return AddGameToUserGameList(signature, userId, GameSignature.DetectMethod.MANUAL, mglSignature);
        }
        
        public Tuple<GameScannerErrorCode, GameSignature> AddGameToUserGameListReturnGS(GameSignature signature,
            string userId,
            GameSignature mglSignature = null)
        {
            return AddGameToUserGameListReturnGS(signature, userId, GameSignature.DetectMethod.MANUAL, mglSignature);
        }

        /// <summary>
        /// Steam URL files go through the general URL path, with no Steam-specific step here.
        /// </summary>
        public GameScannerErrorCode AddSteamUrlToUserGameList(string urlFilePath, string userId)
        {
            return AddUrlToUserGameList(urlFilePath, userId);
        }

        /// <summary>
        /// Builds a signature from the UWP app info and adds it as a manual entry with the overlay
        /// off and defaulting to off. GameInfo keeps the family name that AddDetectedGame later
        /// uses to find the app's logo. RunningExe is a pattern with a wildcard between the app
        /// name and publisher id, so one pattern covers any value in that position.
        /// </summary>
        public GameScannerErrorCode AddUwpApp(UwpAppInfo uwpAppInfo, string userId)
        {
            GameSignature gameSignature = new GameSignature()
            {
                DisplayName = uwpAppInfo.DisplayName,
                DisplayIconPath = uwpAppInfo.LogoPath,
                Manufacturer = uwpAppInfo.PublisherDisplayName,
                LaunchExe = Path.Combine(uwpAppInfo.InstalledLocation, uwpAppInfo.ExeFileName),
                SourceEx = GameSignature.GameSourceEx.UWP,
                GameInfo = uwpAppInfo.FamilyName,
                RunningExe = $"\\{uwpAppInfo.Name}_*_{uwpAppInfo.PublisherId}\\{uwpAppInfo.ExeFileName}",
                OverlayEnabled = "0",
                OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE
            };
            
            return AddGameToUserGameList(gameSignature, userId);
        }

        public void CacheSteamAppInfo()
        {
#pragma warning disable 4014
            steamCmdProcessor.CacheAllAppInfosAsync();
#pragma warning restore 4014
        }

        /// <summary>
        /// Overwrites the user's game settings file with an empty list under the Gsl write lock. It
        /// then waits 50 ms and notifies with a null list. Returns GS_FAILED if writing throws, but
        /// the notification is still sent.
        /// </summary>
        public GameScannerErrorCode ClearGameSettings(string userId)
        {
            var safeUserId = GetSafeUserId(userId);
            GameSettingsList gameSettingsList = new GameSettingsList(safeUserId);
            GameScannerErrorCode gameScannerErrorCode = GameScannerErrorCode.GS_SUCCESS;
            var savePath = GetGameSettingsListPath(safeUserId);
            var rigPath = GetGameSettingsListRigPath(safeUserId);
            try
            {
                storageLockGsl.EnterWriteLock();
                // A new Aes instance from CreateAes is used for this write and disposed right
                // after; the crypto serializer writes the list through it.
                using (Aes cryptoProvider = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(cryptoProvider, gameSettingsList, savePath);
                }
            }
            catch (Exception ex)
            {
                gameScannerErrorCode = GameScannerErrorCode.GS_FAILED;
                LogMessage(string.Format("ClearGameSettings threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (storageLockGsl.IsWriteLockHeld)
                {
                    storageLockGsl.ExitWriteLock();
                }
            }

            Thread.Sleep(50);
            NotifyGameSettingsUpdated(null, safeUserId);
            return gameScannerErrorCode;
        }

        /// <summary>
        /// Returns GS_SCAN_IN_PROGRESS while a scan runs. Otherwise it writes an empty list to both
        /// the local list file and the extended local list file and empties the cached list in
        /// place. It notifies only if a cached entry existed. RefreshGameList runs even when
        /// writing failed.
        /// </summary>
        public GameScannerErrorCode ClearLocalGameList(string userId)
        {
            if (gameScannerState != null && gameScannerState.IsScanning)
            {
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            GameScannerErrorCode gameScannerErrorCode = GameScannerErrorCode.GS_SUCCESS;
            var safeUserId = GetSafeUserId(userId);
            GameSignatureList lgl = new GameSignatureList(safeUserId);
            var savePath = GetLocalGameListPath(safeUserId);
            var rigPath = GetLocalGameListRigPath(safeUserId);
            var glexPath = GetExtendedLocalGameList(safeUserId);
            var glexrigPath = GetExtendedLocalGameListRig(safeUserId);

            List<GameSignature> localGameSignatures = null;
            bool notify = false;
            try
            {
                storageLockLgl.EnterWriteLock();
                // One Aes instance serves both writes; if the first write throws, the second is
                // skipped and the cache is left unchanged.
                using (Aes cryptoProvider = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(cryptoProvider, lgl, savePath);
                    serializers.CryptoXmlSerializer.Serialize(cryptoProvider, lgl, glexPath);
                }

                if (localGameLists.TryGetValue(safeUserId.ToLower(), out localGameSignatures))
                {
                    if (localGameSignatures == null)
                    {
                        localGameSignatures = new List<GameSignature>();
                    }

                    // Clear works on the same list object the dictionary holds, so any other
                    // holder of that reference also sees it empty.
                    localGameSignatures.Clear();
                    notify = true;
                }
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("ClearLocalGameList threw an exception: {0}", ex.Message));
                gameScannerErrorCode = GameScannerErrorCode.GS_FAILED;
            }
            finally
            {
                if (storageLockLgl.IsWriteLockHeld)
                {
                    storageLockLgl.ExitWriteLock();
                }
            }

            // The notification is sent after the Lgl lock is released.
            if (notify)
            {
                NotifyLocalGameListXmlUpdated(localGameSignatures);
            }
            gameProcessManager.RefreshGameList();
            return gameScannerErrorCode;
        }

        /// <summary>
        /// Works like ClearLocalGameList for the user list, but without the scan check and with a
        /// single file. The notification carries the new empty list from ugl, not the cached list.
        /// </summary>
        public GameScannerErrorCode ClearUserGameList(string userId)
        {
            GameScannerErrorCode gameScannerErrorCode = GameScannerErrorCode.GS_SUCCESS;
            var safeUserId = GetSafeUserId(userId);
            GameSignatureList ugl = new GameSignatureList(safeUserId);
            var savePath = GetUserGameListPath(safeUserId);
            var rigPath = GetUserGameListRigPath(safeUserId);

            bool notify = false;
            try
            {
                storageLockUgl.EnterWriteLock();
                using (Aes cryptoProvider = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(cryptoProvider, ugl, savePath);
                }

                if (UserGameList.TryGetValue(safeUserId.ToLower(), out var gameSignatures))
                {
                    if (gameSignatures == null)
                    {
                        gameSignatures = new List<GameSignature>();
                    }

                    gameSignatures.Clear();
                    notify = true;
                }
            }
            catch (Exception ex)
            {
                LogMessage(string.Format("ClearUserGameList threw an exception: {0}", ex.Message));
                gameScannerErrorCode = GameScannerErrorCode.GS_FAILED;
            }
            finally
            {
                if (storageLockUgl.IsWriteLockHeld)
                {
                    storageLockUgl.ExitWriteLock();
                }
            }

            if (notify)
            {
                NotifyUserGameListXmlUpdated(ugl.SignatureList, safeUserId);
            }
            gameProcessManager.RefreshGameList();
            return gameScannerErrorCode;
        }

        /// <summary>
        /// Accepts a system id longer than 8 characters that exists as a subkey of the registry's
        /// users hive, and stores it as systemId. Anything else returns GS_BAD_INFO and leaves
        /// systemId unchanged; a null or empty sid fails the length test.
        /// </summary>
        public GameScannerErrorCode ConfigSetSId(string sid)
        {
            GameScannerErrorCode gameScannerErrorCode = GameScannerErrorCode.GS_SUCCESS;
            if (!string.IsNullOrEmpty(sid) && sid.Length > 8)
            {
                // Without a registry (macOS, Linux) the test id is accepted without any check, and systemId is
                // left unchanged.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && sid.Equals(@"TestUserNoId"))
                {
                    return gameScannerErrorCode;
                }

                // Any exception from the registry lookup, including on a platform without a
                // registry, is caught and reported as GS_BAD_INFO.
                try
                {
                    if (Registry.Users.OpenSubKey(sid) != null)
                    {
                        systemId = sid;
                        LogMessage("sid (valid): " + sid);
                    }
                    else
                    {
                        LogMessage("sid (not valid): " + sid);
                        gameScannerErrorCode = GameScannerErrorCode.GS_BAD_INFO;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Exception: " + ex.Message);
                    gameScannerErrorCode = GameScannerErrorCode.GS_BAD_INFO;
                }
            }
            else
            {
                LogMessage("sid (not valid): " + sid);
                gameScannerErrorCode = GameScannerErrorCode.GS_BAD_INFO;
            }

            return gameScannerErrorCode;
        }

        /// <summary>
        /// Calls the full overload with client instance 0, which skips the list data upgrade step
        /// there.
        /// </summary>
        public void ConfigSetUniqueUserId(string appName, string userId)
        {
            try
            {
                ConfigSetUniqueUserId(appName, userId, 0);
            }
            catch (Exception e)
            {
                logger.Error("Exception in ConfigSetUniqueUserId", e);
            }
        }

        /// <summary>
        /// Registers a user for an app. It sanitizes the id, sets up analytics and maps the user to
        /// a data folder. On the first connection of that id, it imports old data, loads both lists
        /// into the caches and removes duplicate history entries. It then fixes the settings list
        /// for the app, logs the store paths, refreshes the process manager's game list and records
        /// the id as the last user. Errors are logged, never thrown.
        /// </summary>
        public void ConfigSetUniqueUserId(string appName, string userId, int clientInstance)
        {
            try
            {
                userId = userId.FixPathTraversal();
                SetupIxtelinAnalytics(userId);
                logger.Debug($"GameScanner ConfigSetUniqueUserId, appName = {appName ?? string.Empty}, id = {userId ?? string.Empty}, clientInstance = {clientInstance}");

                string lowerCaseUserId = string.Empty;
                if (string.IsNullOrEmpty(userId) == false)
                {
                    lowerCaseUserId = userId.ToLower();
                }

                // Example: id Player1 maps to baseDataFolder\player1; an empty id maps to
                // baseDataFolder itself, but empty ids skip the mapping below.
                string userDataFolder = string.IsNullOrEmpty(lowerCaseUserId)
                    ? baseDataFolder
                    : Path.Combine(baseDataFolder, lowerCaseUserId);

                // we are not supporting anonymous (i.e. no user ID) connections anymore,
                // so an empty user ID should not even bother trying to look up/populate
                // user/player data, since it will only confuse the game scanner
                if (string.IsNullOrEmpty(lowerCaseUserId) == false)
                {
                    try
                    {
                        logger.Debug(@"Entering user mapping write lock");
                        storageLockUserMapping.EnterWriteLock();
                        logger.Debug(@"Entered user mapping write lock");
                        if (string.IsNullOrEmpty(appName) == false && connectedApps.Contains(appName) == false)
                        {
                            connectedApps.Add(appName);
                        }

                        // treat unknown user IDs as new connections and import old user data
                        // (if any) into the current user ID context
                        if (perUserDataFolders.ContainsKey(lowerCaseUserId) == false)
                        {
                            logger.Debug("New user connection");
                            perUserDataFolders.Add(lowerCaseUserId, userDataFolder);
                            // Import, both list loads and duplicate removal run in this order
                            // while the user mapping write lock is held, so a second connection
                            // with the same id waits and then finds the id already mapped.
                            ImportGameData(lowerCaseUserId);

                            logger.Debug("Loading games list data to cache");

                            GetLocalGameList(lowerCaseUserId);
                            GetUserGameList(lowerCaseUserId, true);

                            RemoveDuplicateGameHistoryEntries(lowerCaseUserId);
                        }

                        // A nonzero client instance upgrades the stored list data on every call,
                        // not only on a user's first connection.
                        if (clientInstance != 0)
                        {
                            if (string.IsNullOrEmpty(lowerCaseUserId) == false)
                            {
                                UpgradeGameListData(lowerCaseUserId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage(string.Format("ConfigSetUniqueUserId threw an exception: {0}", ex.Message));
                    }
                    finally
                    {
                        if (storageLockUserMapping.IsWriteLockHeld)
                        {
                            storageLockUserMapping.ExitWriteLock();
                        }
                    }
                }

                // These paths are built from the original userId, not the lowercased one, and are
                // used for the settings fix, the log lines and the check further down.
                var localGameListPath = ExpandPath(GetLocalGameListPath(userId));
                var localGameListRigPath = ExpandPath(GetLocalGameListRigPath(userId));
                var userGameListPath = ExpandPath(GetUserGameListPath(userId));
                var userGameListRigPath = ExpandPath(GetUserGameListRigPath(userId));
                var gameSettingsListPath = ExpandPath(GetGameSettingsListPath(userId));
                var gameSettingsListRigPath = ExpandPath(GetGameSettingsListRigPath(userId));
                var extendedGameListPath = ExpandPath(GetExtendedLocalGameList(userId));
                var extendedGameListRigPath = ExpandPath(GetExtendedLocalGameListRig(userId));


                // The settings fix needs both an app name and a user id, and it runs on every
                // call, not only for new users.
                if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(appName))
                {
                    logger.Debug("Fixing GSL");
                    FixGameSettingsListSettings(appName, gameSettingsListPath, gameSettingsListRigPath, userId);
                }

                LogMessage("MasterGameList Path = " + ExpandPath(masterGameListPath));
                LogMessage("LocalGameList Path = " + localGameListPath);
                LogMessage("UserGameList Path = " + userGameListPath);
                LogMessage("GameSettingsList Path = " + gameSettingsListPath);
                LogMessage("GameHistoryList Path = " + ExpandPath(GetGameHistoryListPath(userId)));

                gameProcessManager.RefreshGameList();

                try
                {
                    // lastUserId and the stored LastUserID change only for a non-empty id; an
                    // empty id is logged as an error and the previous value stays.
                    if (string.IsNullOrEmpty(userId) == false)
                    {
                        lastUserId = userId;
                        JsonHelper.SetGmsJsonInfo("LastUserID", userId);
                    }
                    else
                    {
                        logger.Error("Exception setting last user ID - ID is null");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception setting last user ID: ", e);
                }

                try
                {
                    if (string.IsNullOrEmpty(extendedGameListRigPath) == false)
                    {
                        if (File.Exists(localGameListRigPath) && !File.Exists(extendedGameListRigPath))
                        {
                        }
                    }
                    else
                    {
                        logger.Error("Exception setting LocalGameList to registry - path is null");
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Exception setting LocalGameList to registry: ", e);
                }
            }
            catch (Exception e)
            {
                logger.Error("Exception in ConfigSetUniqueUserId", e);
            }
        }
    }
}
