/*
 * Turns raw process start and stop notifications from an IProcessMonitor into game lifecycle
 * events by matching each executable path against game signatures from GameListAndSettingsManager.
 * On a start, IsIgnoredProcess filters blacklisted names, then the user-list matches and
 * master-game-list (MGL) filename-cache hits either settle on one signature at once or are
 * resolved on a background task by ExtractMatchingSignature. ProcessFoundGameSignature then either
 * reports a game start, attaches the process as a child of a running game, or falls back to MGL
 * matching and launcher handling. Stops run on a pool task that prunes per-game live PID lists and
 * reports the stop once no tracked process of that game remains. Tracking dictionaries share
 * myLock, the filename cache has filenameCacheLock and the blacklist has blacklistLock. Initialize
 * must run after GameListAndSettingsManager is set; Unregister empties the tracking state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtelin.GameScannerCommon;
using log4net;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Implements IGameProcessManager; all tracking dictionaries are null until Initialize runs, so
    /// process events must not be delivered before it.
    /// </summary>
    public class ManagedGameProcessManager : IGameProcessManager
    {
        #region const

        /// <summary>
        /// Threshold and step for the "consider blacklisting" debug log in
        /// ProcessLeagueOfLegendsLauncherStarted: a name is logged at its 40th, 60th, 80th start
        /// and so on, never at 20 or below.
        /// </summary>
        const int MaxLogSkip = 20;
        /// <summary>
        /// Bit mask tested by IsAntiCheatGame against the integer parsed from
        /// GameSignature.GameInfoRIG; any signature whose parsed value has this bit set counts as
        /// anti-cheat.
        /// </summary>
        const int RigAntiCheat = 0x00010000;
        const int WaitForWindowTimeRetries = 50;
        const int WaitForWindowTitleTimeout = 100;

        #endregion const

        #region class members

        /// <summary>
        /// Two-second window shared by several rules: a start within it of the last interaction
        /// does not bump the play count, a session no longer than it adds no play time, and patcher
        /// stops closer together than it trigger only one path refresh.
        /// </summary>
        static TimeSpan duplicateStartStopTimeSpan = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Cap for one session, 30 days expressed as 2,592,000 seconds; longer durations are
        /// clamped to it before being added to the total.
        /// </summary>
        private readonly int MaxSupportedSinglePlayerTime = (int)TimeSpan.FromDays(30.0).TotalSeconds;
        /// <summary>
        /// Cap for the stored total, 3,600 days or 311,040,000 seconds, which still fits in an int;
        /// a stored total already above it is reset to zero before adding.
        /// </summary>
        private readonly int MaxSupportedTotalPlayerTime = (int)TimeSpan.FromDays(30.0 * 120.0).TotalSeconds;

        /// <summary>
        /// Guards blackListedExes; code that also needs filenameCacheLock always enters that lock
        /// first and this one inside it.
        /// </summary>
        private object blacklistLock = new object();
        private readonly IGameSignatureHelper gameSignatureHelper;
        private readonly ILog logger;
        private readonly IProcessExtractor processExtractor;
        private readonly IXmlSerializer xmlSerializer;


        /// <summary>
        /// Case-insensitive set of executable file names loaded from blacklist.xml; names are
        /// removed from it whenever they turn out to belong to a known game, so it only ever
        /// shrinks after loading.
        /// </summary>
        HashSet<string> blackListedExes;
        /// <summary>
        /// Maps a child PID to the signature of the game it was attached to; filled when a process
        /// is accepted as a child and cleared when that child stops.
        /// </summary>
        Dictionary<int, GameSignature> childToGameSignatureMap;
        /// <summary>
        /// Maps a child PID to its root game PID so the stop handler can report the game stop under
        /// the root's PID.
        /// </summary>
        Dictionary<int, int> childToParentMap;
        /// <summary>
        /// Per-file-name count of starts that matched no game and were not launchers; only feeds
        /// the periodic debug log.
        /// </summary>
        private Dictionary<string, int> considerBlackList;
        /// <summary>
        /// Maps a candidate file name produced by GetAllPossibleFilenames for each MGL signature to
        /// the EntryGUIDs that share it; rebuilt as a whole by CacheFileNames and compared
        /// case-insensitively.
        /// </summary>
        private Dictionary<string, HashSet<Guid>> filenameCache;

        /// <summary>
        /// Guards filenameCache; readers release it in finally blocks only when IsReadLockHeld, so
        /// a failed EnterReadLock does not cause a second exception.
        /// </summary>
        private ReaderWriterLockSlim filenameCacheLock;

        /// <summary>
        /// Set by Initialize and cleared by Unregister; when the process monitor is replaced it
        /// decides whether the start and stop handlers move to the new monitor too.
        /// </summary>
        bool isInitialized;
        /// <summary>
        /// Time of the last handled patcher stop, starting at DateTime.MinValue so the first stop
        /// always passes the two-second check.
        /// </summary>
        DateTime lastLeagueOfLegendsPatcherStoppedTime;
        /// <summary>
        /// Signatures from the local and user game lists whose display name contains the league
        /// text; ProcessLeagueOfLegendsLauncherStarted matches launcher processes against their
        /// LaunchHelper and LaunchExe.
        /// </summary>
        List<GameSignature> leagueOfLegendsSignatures;

        /// <summary>
        /// Per game EntryGUID, the PIDs that keep that game counted as running: the root PID plus
        /// accepted children that are not excluded helpers. A game stop is reported when its list
        /// becomes empty, and each list is also locked on its own while modified.
        /// </summary>
        Dictionary<Guid, List<int>> liveProcesses;
        /// <summary>
        /// Number of launcher processes currently running per EntryGUID; launcher events fire only
        /// on the transitions into 1 and into 0.
        /// </summary>
        private Dictionary<Guid, int> lolLauncherEventCount;
        /// <summary>
        /// Launcher PID to the signature and path it was reported with, so the stop handler can
        /// recognise the launcher's exit by PID alone.
        /// </summary>
        Dictionary<int, GameSignatureWithPath> lolLauncherStartedSignatures;

        // Lock if any access to member dictionaries, especially to maintain the validation that
        // a process is either started, wait started, or is a child
        ReaderWriterLockSlim myLock;
        /// <summary>
        /// Replaced at run time by ProcessMonitorOnProcessMonitorChangedEvent, which also moves the
        /// event subscriptions to the new instance.
        /// </summary>
        IProcessMonitor processMonitor;
        /// <summary>
        /// Root game PID to its signature; a PID is either here or in the child maps, never both.
        /// </summary>
        Dictionary<int, GameSignature> startedGames;

        /// <summary>
        /// Root game PID to the process tree node whose AddChild decides whether a newly started
        /// process belongs to that game.
        /// </summary>
        Dictionary<int, ProcessInfoNode> startedGamesTree;

        #endregion class members

        #region publics

        /// <summary>
        /// Stores the dependencies and creates both locks but only subscribes to the
        /// monitor-replacement event; start and stop handlers are attached by Initialize, so no
        /// process event reaches this instance before its dictionaries exist.
        /// </summary>
        public ManagedGameProcessManager(
    IProcessMonitor processMonitor,
    ILog logger,
    IProcessExtractor processExtractor,
    IXmlSerializer xmlSerializer,
    IGameSignatureHelper gameSignatureHelper)
        {
            // Inject the dependencies
            this.processMonitor = processMonitor;
            this.logger = logger;
            this.processExtractor = processExtractor;
            this.xmlSerializer = xmlSerializer;
            this.gameSignatureHelper = gameSignatureHelper;

            this.myLock = new ReaderWriterLockSlim();
            this.filenameCacheLock = new ReaderWriterLockSlim();
            this.lastLeagueOfLegendsPatcherStoppedTime = DateTime.MinValue;
            // Subscribed here rather than in Initialize so a monitor swap is followed even while
            // the manager is not initialized.
            this.processMonitor.ProcessMonitorChangedEvent += this.ProcessMonitorOnProcessMonitorChangedEvent;
        }

        /// <summary>
        /// Raised from NotifyChildStartedEvent with the child and root PIDs and paths when a
        /// process is attached under a running game.
        /// </summary>
        public event EventHandler<ChildStartedEventArgs> ChildStartedEvent;

        public event EventHandler<GameSignatureEventArgs> GameStartedEvent;

        public event EventHandler<GameSignatureWithPidEventArgs> GameStartedWithPidEvent;

        public event EventHandler<GameSignatureEventArgs> GameStoppedEvent;

        public event EventHandler<GameSignatureWithPidEventArgs> GameStoppedWithPidEvent;

        /// <summary>
        /// Carries the measured session length, which stays zero when the game has no settings
        /// entry or the session was too short to be counted.
        /// </summary>
        public event EventHandler<GameSignatureWithDurationEventArgs> GameStoppedWithDurationEvent;

        public event EventHandler<GameSignatureWithPathEventArgs> LeagueOfLegendsLauncherStartedEvent;

        public event EventHandler<GameSignatureWithPathEventArgs> LeagueOfLegendsLauncherStoppedEvent;

        public event EventHandler<GameSignatureWithPidEventArgs> LeagueOfLegendsStartedEvent;

        public event EventHandler<GameSignatureWithPidEventArgs> LeagueOfLegendsStoppedEvent;

        /// <summary>
        /// Must be assigned before Initialize; most members dereference it without a null check,
        /// NotifyGameEventToRegistry being the exception.
        /// </summary>
        public IGameListAndSettingsManager GameListAndSettingsManager { get; set; }

        /// <summary>
        /// Builds empty tracking state and the blacklist under the write lock, then subscribes to
        /// process events, loads launcher signatures, rebuilds the filename cache, prunes the
        /// blacklist with the local and user lists, and only then starts the monitor, so the first
        /// events see complete state.
        /// </summary>
        public void Initialize()
        {
            this.logger.Debug($"{nameof(ManagedGameProcessManager)}.Initialize");
            this.myLock.EnterWriteLock();
            this.startedGames = new Dictionary<int, GameSignature>();
            this.startedGamesTree = new Dictionary<int, ProcessInfoNode>();
            this.lolLauncherStartedSignatures = new Dictionary<int, GameSignatureWithPath>();
            this.childToGameSignatureMap = new Dictionary<int, GameSignature>();
            this.childToParentMap = new Dictionary<int, int>();
            this.liveProcesses = new Dictionary<Guid, List<int>>();
            // File names are compared ignoring case, matching the blacklist and filename cache.
            this.considerBlackList = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            this.lolLauncherEventCount = new Dictionary<Guid, int>();
            // Runs before CacheFileNames below, which reads blackListedExes and would fail without
            // it.
            this.ReadBlackList();
            this.isInitialized = true;
            this.myLock.ExitWriteLock();

            // Subscriptions are made after isInitialized is set, so a monitor swap that happens
            // afterwards carries them over.
            this.processMonitor.ProcessStartedEvent += this.ProcessMonitorOnProcessStartedEvent;
            this.processMonitor.ProcessStoppedEvent += this.ProcessMonitorOnProcessStoppedEvent;
            this.UpdateLeagueOfLegendsSignatures();

            // Any blacklisted name that is also a possible MGL file name is dropped here, before
            // the user and local lists prune the rest.
            this.CacheFileNames();
            this.RemoveGamesFromBlacklist(this.GameListAndSettingsManager.GetLocalGameList(null));
            this.RemoveGamesFromBlacklist(this.GameListAndSettingsManager.GetUserGameList(null));

            // The monitor is started only after the caches and blacklist are ready; game-list
            // update handlers are attached after it and keep the cache and blacklist current from
            // then on.
            this.processMonitor.Start();
            this.GameListAndSettingsManager.MasterGameListXmlUpdatedEvent += this.OnMasterGameListUpdatedEvent;
            this.GameListAndSettingsManager.LocalGameListXmlUpdatedEvent += this.OnLocalGameListXmlUpdatedEvent;
            this.GameListAndSettingsManager.UserGameListXmlUpdatedEvent += this.OnUserGameListXmlUpdatedEvent;
        }

        /// <summary>
        /// Failures from the monitor are logged and swallowed, so callers never see an exception
        /// from pausing.
        /// </summary>
        public void Pause()
        {
            try
            {
                this.processMonitor.Pause();
            }
            catch (Exception ex)
            {
                this.logger?.Error($"Error pausing process monitor: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Only rebuilds the launcher signature list; the result is always true.
        /// </summary>
        public bool RefreshGameList()
        {
            this.UpdateLeagueOfLegendsSignatures();
            return true;
        }

        public void Unpause()
        {
            try
            {
                this.processMonitor.Unpause();
            }
            catch (Exception ex)
            {
                this.logger?.Error($"Error unpausing process monitor: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Swaps every tracking dictionary for an empty one under the write lock, so games that
        /// were running get no stop events afterwards. The blacklist, filename cache and launcher
        /// signatures are kept, and a later Initialize rebuilds everything and re-subscribes.
        /// </summary>
        public void Unregister()
        {
            this.myLock.EnterWriteLock();
            this.startedGames = new Dictionary<int, GameSignature>();
            this.startedGamesTree = new Dictionary<int, ProcessInfoNode>();
            this.lolLauncherStartedSignatures = new Dictionary<int, GameSignatureWithPath>();
            this.childToGameSignatureMap = new Dictionary<int, GameSignature>();
            this.childToParentMap = new Dictionary<int, int>();
            this.liveProcesses = new Dictionary<Guid, List<int>>();
            this.considerBlackList = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            this.lolLauncherEventCount = new Dictionary<Guid, int>();
            this.isInitialized = false;
            this.myLock.ExitWriteLock();

            this.processMonitor.ProcessStartedEvent -= this.ProcessMonitorOnProcessStartedEvent;
            this.processMonitor.ProcessStoppedEvent -= this.ProcessMonitorOnProcessStoppedEvent;

            // Stopped after unsubscribing, so no late event reaches the handlers while state is
            // empty.
            this.processMonitor.Stop();

            this.GameListAndSettingsManager.MasterGameListXmlUpdatedEvent -= this.OnMasterGameListUpdatedEvent;
            this.GameListAndSettingsManager.LocalGameListXmlUpdatedEvent -= this.OnLocalGameListXmlUpdatedEvent;
            this.GameListAndSettingsManager.UserGameListXmlUpdatedEvent -= this.OnUserGameListXmlUpdatedEvent;
        }

        #endregion publics

        #region virtuals

        /// <summary>
        /// Runs on the monitor's event thread: filters blacklisted names, asks the manager for
        /// user-list matches, adds MGL candidates from the filename cache, then either finishes
        /// synchronously through ProcessFoundGameSignature or hands an ambiguous case to a
        /// background task and returns at once.
        /// </summary>
        protected virtual void ProcessMonitorOnProcessStartedEvent(object sender, ProcessInfoEventArgs args)
        {
            var filePath = args.ProcessInfo.FilePath;
            // Returns early only for a blacklisted name that is not also a known MGL file name.
            if (this.IsIgnoredProcess(filePath, args))
            {
                return;
            }
            var gameSignatures = this.GameListAndSettingsManager.GetMatchingGameSignatures(null, filePath);
            if (gameSignatures != null && gameSignatures.Count > 0)
            {
                // Used for debugging multiple matching signature issues
                this.LogMessage($"ProcessStart matching signatures count: {gameSignatures.Count}");
                foreach (var matchFound in gameSignatures)
                {
                    this.LogMessage($"DisplayName = {matchFound.DisplayName}, EntryGuid = {matchFound.EntryGUID}, LaunchExe = {matchFound.LaunchExe}");
                }
            }

            // Stays null unless the user lists produced at least one match; then it holds the MGL
            // signatures whose cache key equals the started file name without extension.
            HashSet<GameSignature> possibleMglSignatures = null;
            if (gameSignatures != null && gameSignatures.Count > 0)
            {
                var signature = new GameSignature { LaunchExe = filePath };
                var exists = false;
                try
                {
                    // First try looking in MGL, just in case they are using the trimmed down UGL version
                    this.filenameCacheLock.EnterReadLock();
                    // The cache is queried with the name minus extension, so a start of
                    // C:\Games\Foo\foo.exe looks up the key foo.
                    exists = this.filenameCache.TryGetValue(Path.GetFileNameWithoutExtension(filePath),
                    out var possibleMglGuids);
                    if (exists)
                    {
                        possibleMglSignatures = new HashSet<GameSignature>();
                        foreach (var possibleMglGuid in possibleMglGuids)
                        {
                            // GUIDs that no longer exist in MasterGameListDictionary are skipped,
                            // so the set can come out empty even when the key exists.
                            if (this.GameListAndSettingsManager.MasterGameListDictionary.TryGetValue(
                            possibleMglGuid, out var possibleMgl))
                            {
                                possibleMglSignatures.Add(possibleMgl);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure while reading the cache is treated as having no MGL information
                    // at all.
                    exists = false;
                    possibleMglSignatures = null;
                }
                finally
                {
                    // Released only if actually held, because EnterReadLock itself may have
                    // thrown.
                    if (this.filenameCacheLock.IsReadLockHeld)
                    {
                        this.filenameCacheLock.ExitReadLock();
                    }
                }

                // CVHOST.EXE scenario where the user-game-list (UGL) is far more trimmed down than the master-game-list (MGL))
                if (exists && possibleMglSignatures != null && possibleMglSignatures
                .Where(
                    s => this.gameSignatureHelper.IsDefaultExesMatching(s, signature)
                    || this.gameSignatureHelper.IsLaunchExeMatchingOtherDefaultAndRunningExes(signature,
                    s) || this.gameSignatureHelper.GetMatchingAlternativeExe(s, filePath) != null)
                .ToList().Count == 0)
                {
                    // CS:GO scenario where the user-game-list (UGL) is far more trimmed down than the master-game-list (MGL))
                    possibleMglSignatures
                    .Where(
                        gs => !string.IsNullOrEmpty(this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs)) && !string.IsNullOrEmpty(gs.DefaultExe)
                        && signature.LaunchExe.ToUpper().Contains((this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs).StartsWith("%ProgramFiles%") ? $"{this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs).Remove(0, 14)}{gs.DefaultExe}" : $"{this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs)}{gs.DefaultExe}").ToUpper()))
                    .ToList();
                }
            }

            GameSignature gameSignature = null;
            bool startNow;
            // Settles immediately only when the user lists gave exactly one match and MGL either
            // adds nothing or exactly that same EntryGUID. Example: user match {A} with MGL {A} is
            // immediate, while user {A} with MGL {A, B} goes to the background path.
            if (gameSignatures != null && gameSignatures.Count == 1
            && (possibleMglSignatures == null || possibleMglSignatures.Count == 0
            || (possibleMglSignatures.Count == 1
            && possibleMglSignatures.Select(g => g.EntryGUID).Contains(gameSignatures[0].EntryGUID))))
            {
                gameSignature = gameSignatures[0];
                startNow = true;
                this.LogMessage($"Only one match: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
            }
            else if (gameSignatures != null && gameSignatures.Count >= 1)
            {
                // Any other non-empty match set is resolved off this thread, so the handler
                // returns before a game start is decided.
                this.LogMessage("More than one match found, finishing in background thread");
                gameSignature = null;
                startNow = false;

                // Used for debugging multiple matching signature issues
                List<GameSignature> foundAndMgl = new List<GameSignature>(gameSignatures);

                if (possibleMglSignatures != null)
                {
                    // ToDictionary throws on two user-list matches with the same EntryGUID; the
                    // catch then logs and leaves the merge incomplete. MGL-only candidates are
                    // appended to both gameSignatures and foundAndMgl, so the later Contains test
                    // also recognises them.
                    try
                    {
                        // Don't count the same signature twice that in match process games list and in MGL
                        var gSignatures = gameSignatures.ToDictionary(g => g.EntryGUID);
                        foreach (var mglSignature in possibleMglSignatures)
                        {
                            if (!gSignatures.ContainsKey(mglSignature.EntryGUID))
                            {
                                gameSignatures.Add(mglSignature);

                                // Used for debugging multiple matching signature issues
                                foundAndMgl.Add(mglSignature);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("Exception combining foundAndMgl: " + ex.Message);
                    }
                }

                // Try extracting matching signature in a background thread (and notifying the game started
                // event from within that same thread)
                Task.Run(
                    () =>
                    {
                        // Used for debugging multiple matching signature issues
                        this.LogMessage($"DelayedProcess possible signature matches count: {foundAndMgl.Count}");
                        foreach (var matchFound in foundAndMgl)
                        {
                            this.LogMessage($"DisplayName = {matchFound.DisplayName}, EntryGuid = {matchFound.EntryGUID}, LaunchExe = {matchFound.LaunchExe}");
                        }

                        // Runs the full matching cascade on the combined user-list and MGL
                        // candidates; it may return null.
                        gameSignature = this.ExtractMatchingSignature(args.ProcessInfo, foundAndMgl);

                        if (gameSignature != null)
                        {
                            // Used for debugging multiple matching signature issues
                            this.LogMessage($"Match found: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                        }

                        // When the pick is a known candidate, the whole candidate list is passed
                        // along so ProcessFoundGameSignature can base allowLaunchHelperNotify on
                        // there being more than one. A null pick fails this test and reaches the
                        // fallback path with an empty list.
                        if (gameSignatures.Contains(gameSignature))
                        {
                            // Used for debugging multiple matching signature issues
                            this.LogMessage($"Using match found in UGL/LGL");

                            this.ProcessFoundGameSignature(gameSignature, args.ProcessInfo, filePath, gameSignatures);
                        }
                        else
                        {
                            // Used for debugging multiple matching signature issues
                            this.LogMessage("Will need to find match");

                            this.ProcessFoundGameSignature(gameSignature, args.ProcessInfo, filePath,
                                new List<GameSignature>());
                        }
                    });
            }
            else
            {
                // No user-list match at all: null still goes to ProcessFoundGameSignature, which
                // then tries child attachment, MGL matching and launcher handling.
                gameSignature = null;
                startNow = true;
            }

            if (startNow)
            {
                this.ProcessFoundGameSignature(gameSignature, args.ProcessInfo, filePath, new List<GameSignature>());
            }
        }

        /// <summary>
        /// Validates the arguments on the caller's thread, then does all work on an unawaited pool
        /// task: blacklist short-circuit, a pause for root game PIDs, then under the upgradeable
        /// lock the patcher, root, child and launcher cases.
        /// </summary>
        protected virtual void ProcessMonitorOnProcessStoppedEvent(object sender, ProcessInfoEventArgs args)
        {
            if (args == null || args.ProcessInfo == null)
            {
                this.logger?.Error("ProcessMonitorOnProcessStoppedEvent: args or args.ProcessInfo is null.");
                return;
            }

            _ = Task.Run(
                () =>
                {
                    var filePath = args.ProcessInfo.FilePath;
                    if (string.IsNullOrEmpty(filePath))
                    {
                        this.logger?.Error("ProcessMonitorOnProcessStoppedEvent: filePath is null or empty.");
                        return;
                    }

                    try
                    {
                        var fileName = Path.GetFileName(filePath);
                        this.filenameCacheLock.EnterReadLock();
                        var ignore = false;
                        // The stop path checks the blacklist with the full file name including
                        // extension, and the cache test below uses that same form.
                        lock (this.blacklistLock)
                        {
                            ignore = this.blackListedExes.Contains(fileName);
                        }

                        if (!string.IsNullOrEmpty(fileName) && ignore)
                        {
                            if (!this.filenameCache.ContainsKey(fileName))
                            {
                                if (!string.IsNullOrEmpty(args.ProcessInfo.InitialProcessName))
                                {
                                    this.processExtractor.IgnoreExtraProcessingProcessWithName(
                                        args.ProcessInfo.InitialProcessName);
                                }

                                // Leaves the task body; the finally below still releases the cache
                                // lock.
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger?.Error("Error ProcessMonitorOnProcessStoppedEvent: " + ex.Message, ex);
                    }
                    finally
                    {
                        if (this.filenameCacheLock.IsReadLockHeld)
                        {
                            this.filenameCacheLock.ExitReadLock();
                        }
                    }

                    // The root-PID check is done under a short read lock so the one-second pause
                    // below runs without holding any lock.
                    var foundStartedGame = false;
                    try
                    {
                        this.myLock.EnterReadLock();
                        var pid = args.ProcessInfo.ProcessId;
                        if (this.startedGames.TryGetValue(pid, out var startedGameSignature))
                        {
                            foundStartedGame = true;
                            this.logger?.Debug($"Found PID ({pid}) in list of started games (wait): gameSignature = {startedGameSignature}");
                        }
                    }
                    catch (Exception ex)
                    {
                        foundStartedGame = false;
                    }
                    finally
                    {
                        if (this.myLock.IsReadLockHeld)
                        {
                            this.myLock.ExitReadLock();
                        }
                    }

                    if (foundStartedGame)
                    {
                        // Wait just a bit to allow the extra process processing to execute
                        Thread.Sleep(1000);
                    }

                    try
                    {
                        // Only one thread can hold upgradeable mode at a time, so stop handling is
                        // serialized. NotifyGameStoppedEvent and
                        // NotifyLeagueOfLegendsLauncherStoppedEvent upgrade to the write lock from
                        // inside it, which ReaderWriterLockSlim allows.
                        this.myLock.EnterUpgradeableReadLock();
                        // A patcher exit, matched by file-name suffix ignoring case, refreshes the
                        // install path at most once per two-second window. Patcher stops never
                        // take the root, child or launcher branches below.
                        if (args.ProcessInfo.FilePath.EndsWith("LoLPatcherUx.exe", StringComparison.CurrentCultureIgnoreCase) && DateTime.Now - this.lastLeagueOfLegendsPatcherStoppedTime > duplicateStartStopTimeSpan)
                        {
                            // After LOL updates, recheck for LOL install path
                            this.GameListAndSettingsManager.UpdateLeagueOfLegendsPath();
                            this.lastLeagueOfLegendsPatcherStoppedTime = DateTime.Now;
                        }
                        else
                        {
                            var pid = args.ProcessInfo.ProcessId;
                            // Root branch: the stopped PID itself started a game.
                            if (this.startedGames.TryGetValue(pid, out var gameSignature))
                            {
                                this.logger?.Debug($"Found PID ({pid}) in list of started games: gameSignature = {gameSignature}");
                                // NotifyGameStartedEvent creates this entry together with the
                                // startedGames entry; if it is missing, the indexer throws and the
                                // outer catch only logs.
                                var liveGameProcesses = this.liveProcesses[gameSignature.EntryGUID];
                                this.logger?.Debug($"Number of live processes associated: {liveGameProcesses.Count}");
                                lock (liveGameProcesses)
                                {
                                    // Remove the pids from the list of live processes
                                    liveGameProcesses.Remove(pid);
                                    // Besides the stopped PID, any listed PID whose process no
                                    // longer exists is pruned; ToList snapshots the candidates
                                    // before the list is modified.
                                    foreach (var goneProcess in liveGameProcesses.Where(p => !this.IsProcessAlive(p)).ToList())
                                    {
                                        liveGameProcesses.Remove(goneProcess);
                                    }

                                    this.logger?.Debug($"Number of processes still alive after removal: {liveGameProcesses.Count}");
                                    // Purely diagnostic: logs the module path of each survivor,
                                    // with failures only logged.
                                    foreach (var livePid in liveGameProcesses)
                                    {
                                        try
                                        {
                                            this.logger?.Debug($"Getting process by ID: {livePid}");
                                            var liveProcess = Process.GetProcessById(livePid);
                                            this.logger?.Debug("Filename: " + liveProcess.MainModule.FileName);
                                        }
                                        catch (Exception ex)
                                        {
                                            this.logger?.Error($"Exception getting process by ID ({liveGameProcesses}): {ex.Message}", ex);
                                        }
                                    }

                                    // if there is a game with this process id, remove it
                                    // and check if any other child process is still alive
                                    if (liveGameProcesses.Count == 0)
                                    {
                                        // Reported under the root PID, which
                                        // NotifyGameStoppedEvent then removes from startedGames
                                        // and startedGamesTree.
                                        this.NotifyGameStoppedEvent(args.ProcessInfo.ProcessId, gameSignature);
                                    }
                                }
                            }
                            else
                            {
                                // Child branch: the stopped PID was attached under a root game, so
                                // its mappings are dropped and the game ends once nothing tracked
                                // for it is alive.
                                if (this.childToGameSignatureMap.ContainsKey(pid))
                                {
                                    lock (this.childToGameSignatureMap)
                                    {
                                        lock (this.childToParentMap)
                                        {
                                            // Found the pid in the child map
                                            gameSignature = this.childToGameSignatureMap[pid];
                                            var parentPid = this.childToParentMap[pid];

                                            this.logger?.Debug($"Child to Game Signature map contains ID: {pid}");
                                            this.logger?.Debug($"ParentPid = {parentPid}, gameSignature = {gameSignature}");

                                            // remove it from the child lookup map
                                            this.childToParentMap.Remove(pid);
                                            this.childToGameSignatureMap.Remove(pid);

                                            var liveGameProcesses = this.liveProcesses[gameSignature.EntryGUID];
                                            lock (liveGameProcesses)
                                            {
                                                liveGameProcesses.Remove(pid);
                                                foreach (var goneProcess in liveGameProcesses.Where(p => !this.IsProcessAlive(p)).ToList())
                                                {
                                                    liveGameProcesses.Remove(goneProcess);
                                                }

                                                this.logger?.Debug($"Number of processes still running after removal: {liveGameProcesses.Count}");

                                                if (!liveGameProcesses.Any())
                                                {
                                                    // Uses the parent PID so the root's entries are
                                                    // removed even though the root may have exited
                                                    // earlier without ending the game.
                                                    this.NotifyGameStoppedEvent(parentPid, gameSignature);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Runs after the root and child checks for every non-patcher stop, so
                            // a launcher PID is recognised whether or not it was also part of a
                            // game.
                            if (this.lolLauncherStartedSignatures.TryGetValue(args.ProcessInfo.ProcessId,
                            out var lolLauncherSignature))
                            {
                                this.NotifyLeagueOfLegendsLauncherStoppedEvent(
                                args.ProcessInfo, lolLauncherSignature);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.Error("Error notify stopped game: " + ex.Message, ex);
                    }
                    finally
                    {
                        this.myLock.ExitUpgradeableReadLock();
                    }
                });
        }

        /// <summary>
        /// Entry point after a signature decision. A blacklist filter runs first; a known signature
        /// is reported as a game start directly. Otherwise the process is offered as a child to
        /// each running game, and failing that it is matched against MGL candidates from the
        /// filename cache or handed to launcher handling.
        /// </summary>
        protected virtual void ProcessFoundGameSignature(
            GameSignature gameSignature,
            ProcessInfo processInfo,
            string filePath,
            List<GameSignature> possibleInListMatches)
        {
            try
            {
                var fileName = Path.GetFileName(filePath);

                if (possibleInListMatches != null && possibleInListMatches.Any())
                {
                    this.logger?.Debug($"Items in possibleInListMatches: {possibleInListMatches.Count}");
                    foreach (var tmp in possibleInListMatches)
                    {
                        this.logger?.Debug($"In possibleInListMatches: {tmp}");
                    }
                }

                // Here the cache is tested with the name without extension, as in the start
                // handler and unlike the stop handler.
                this.filenameCacheLock.EnterReadLock();
                bool shouldBeIgnored;
                lock (this.blacklistLock)
                {
                    shouldBeIgnored = this.blackListedExes.Contains(fileName);
                }

                string fileNameWithoutExtension = null;
                if (!string.IsNullOrEmpty(fileName))
                {
                    fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                }

                if (!string.IsNullOrEmpty(fileNameWithoutExtension) && shouldBeIgnored)
                {
                    if (!this.filenameCache.ContainsKey(fileNameWithoutExtension))
                    {
                        if (!string.IsNullOrEmpty(processInfo.ProcessName))
                        {
                            this.processExtractor.IgnoreExtraProcessingProcessWithName(processInfo.ProcessName);
                        }

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the filter stops the whole handling of this process, not just the
                // filter.
                return;
            }
            finally
            {
                if (this.filenameCacheLock.IsReadLockHeld)
                {
                    this.filenameCacheLock.ExitReadLock();
                }
            }

            if (gameSignature != null)
            {
                // allowLaunchHelperNotify is true only when there were several candidates and the
                // chosen game is anti-cheat; a null candidate list yields false through the lifted
                // comparison.
                var isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                var allowLaunchHelperNotify = possibleInListMatches?.Count > 1 & isAntiCheatGame;

                // The result of recording the detected path is not used; the start is reported
                // either way.
                _ = this.GameListAndSettingsManager.AddDetectedGame(filePath, null, gameSignature.EntryGUID);
                this.NotifyGameStartedEvent(
                    processInfo,
                    gameSignature,
                    allowLaunchHelperNotify);
                return;
            }

            var foundParent = false;
            {
                List<ProcessInfoNode> startedGames;
                try
                {
                    // The tree nodes are copied under the read lock so AddChild can run below
                    // under each node's own lock without holding myLock.
                    this.myLock.EnterReadLock();
                    startedGames = this.startedGamesTree.Values.ToList();
                }
                catch (Exception e)
                {
                    startedGames = new List<ProcessInfoNode>();
                    this.logger?.ErrorFormat("Error getting processInfoNodes: {0}", e.Message);
                }
                finally
                {
                    this.myLock.ExitReadLock();
                }

                foreach (var parentProcessNode in startedGames)
                {
                    lock (parentProcessNode)
                    {
                        // The first running game whose node accepts the process claims it; the
                        // break below stops further nodes from being tried.
                        if (parentProcessNode.AddChild(processInfo, 0))
                        {
                            foundParent = true;
                            this.NotifyChildStartedEvent(processInfo, parentProcessNode.ProcessInfo);
                            var childPid = processInfo.ProcessId;
                            var parentPid = parentProcessNode.ProcessInfo.ProcessId;
                            try
                            {
                                this.myLock.EnterWriteLock();
                                // The parent's signature comes from startedGames; if it is absent
                                // the indexer throws and the catch logs, leaving the mapping half
                                // done.
                                var parentGameSignature = this.startedGames[parentPid];
                                this.childToGameSignatureMap[childPid] = parentGameSignature;
                                this.childToParentMap[childPid] = parentPid;
                                var liveProcesses = this.liveProcesses[parentGameSignature.EntryGUID];
                                // The new-list branch is reached only for a stored null list; a
                                // missing GUID key throws in the line above instead.
                                if (liveProcesses != null)
                                {
                                    lock (liveProcesses)
                                    {
                                        liveProcesses.Add(childPid);
                                    }
                                }
                                else
                                {
                                    liveProcesses = new List<int> { childPid };
                                    this.liveProcesses[parentGameSignature.EntryGUID] = liveProcesses;
                                }

                                // A child whose file name equals any LaunchHelperExcludables or
                                // LaunchHelper component is taken out of the live list, so it
                                // cannot keep the game running, yet it stays in the child maps so
                                // its stop is still handled. Example: launcher.exe starting under
                                // a game is ignored for the game's lifetime.
                                var ignore = new List<string>();
                                if (!string.IsNullOrEmpty(parentGameSignature.LaunchHelperExcludables))
                                {
                                    var components = this.gameSignatureHelper.GetComponents(
                                        parentGameSignature.LaunchHelperExcludables);
                                    ignore.AddRange(components);
                                }

                                if (!string.IsNullOrEmpty(parentGameSignature.LaunchHelper))
                                {
                                    var components = this.gameSignatureHelper.GetComponents(
                                        parentGameSignature.LaunchHelper);
                                    ignore.AddRange(components);
                                }

                                foreach (var exc in ignore)
                                {
                                    try
                                    {
                                        var excIgnoreName = Path.GetFileName(exc);
                                        var processName = Path.GetFileName(processInfo.FilePath);
                                        if (!string.IsNullOrEmpty(excIgnoreName) && !string.IsNullOrEmpty(processName)
                                        && excIgnoreName.Equals(processName, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            liveProcesses.Remove(childPid);
                                            break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.logger.ErrorFormat("Error checking if child process is a launch helper or excludable ({0}): {1}",
                                        processInfo.FilePath, ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.ErrorFormat("Error setting up parent/child PID mapping: {0}", ex.Message);
                            }
                            finally
                            {
                                this.myLock.ExitWriteLock();
                            }

                            break;
                        }
                    }
                }

                if (!foundParent && !string.IsNullOrEmpty(filePath))
                {
                    // Launching exe is considered a subprocess do not notify
                    var signature = new GameSignature { LaunchExe = filePath };

                    // Same MGL cache lookup as in the start handler, keyed by the file name
                    // without extension.
                    HashSet<GameSignature> possibleMglSignatures = null;
                    bool exists;
                    try
                    {
                        // First try looking in MGL, just in case they are using the trimmed down UGL version
                        this.filenameCacheLock.EnterReadLock();
                        exists = this.filenameCache.TryGetValue(Path.GetFileNameWithoutExtension(filePath),
                        out var possibleMglGuids);
                        if (exists)
                        {
                            possibleMglSignatures = new HashSet<GameSignature>();
                            foreach (var possibleMglGuid in possibleMglGuids)
                            {
                                if (this.GameListAndSettingsManager.MasterGameListDictionary.TryGetValue(
                                possibleMglGuid, out var possibleMgl))
                                {
                                    possibleMglSignatures.Add(possibleMgl);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        exists = false;
                        possibleMglSignatures = null;
                    }
                    finally
                    {
                        if (this.filenameCacheLock.IsReadLockHeld)
                        {
                            this.filenameCacheLock.ExitReadLock();
                        }
                    }

                    if (exists && possibleMglSignatures != null)
                    {
                        // SIGNATURE MATCH FOUND in process names (filenames) possible in MGL, CHECK MGL
                        GameSignature gameSignatureInMgl;
                        this.logger?.Debug(filePath + " in filename cache, checking MGL");
                        // Narrows the cache hits to signatures that actually match this executable
                        // or whose launch helper points at an installed game exe.
                        var gameSignaturesInMgl = this.FindLaunchHelperMatches(signature, possibleMglSignatures.ToList());

                        // Fallback keeps candidates whose arch-independent default folder plus
                        // DefaultExe occurs in the launch path ignoring case, with a leading
                        // 14-character %ProgramFiles% token stripped. Example: folder
                        // %ProgramFiles%\Foo\ and exe foo.exe give \FOO\FOO.EXE, which is found in
                        // C:\PROGRAM FILES\FOO\FOO.EXE.
                        if (gameSignaturesInMgl.Count == 0)
                        {
                            // CS:GO scenario where the user-game-list (UGL) is far more trimmed down than the master-game-list (MGL))
                            gameSignaturesInMgl = possibleMglSignatures
                            .Where(
                                gs => !string.IsNullOrEmpty(this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs)) && !string.IsNullOrEmpty(gs.DefaultExe)
                                && signature.LaunchExe.ToUpper().Contains((this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs).StartsWith("%ProgramFiles%") ? $"{this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs).Remove(0, 14)}{gs.DefaultExe}" : $"{this.gameSignatureHelper.GetDefaultFolderArchIndependent(gs)}{gs.DefaultExe}").ToUpper()))
                            .ToList();
                        }

                        if (gameSignaturesInMgl.Any())
                        {
                            // A single candidate is handled synchronously by the block further
                            // down.
                            if (gameSignaturesInMgl.Count == 1)
                            {
                                gameSignatureInMgl = gameSignaturesInMgl[0];
                                this.logger?.Debug($"Found a single match: {gameSignatureInMgl}");
                            }
                            else
                            {
                                // Several candidates are resolved on a pool task that also does
                                // its own recording and notification.
                                gameSignatureInMgl = null;

                                Task.Run(() =>
                                {
                                    this.logger?.Debug($"start looking in delayed start: processInfo = {processInfo}");

                                    // Try extracting matching signature in a background thread (and notifying the game started
                                    // event from within that same thread)
                                    gameSignatureInMgl = this.ExtractMatchingSignature(processInfo, gameSignaturesInMgl);

                                    // When the cascade finds nothing, the candidate with the
                                    // highest directory-suffix score from
                                    // AnalyzeSignaturesForMatchingPath wins, and after that the
                                    // first candidate, so the task only ends without a pick if the
                                    // list is empty.
                                    if (gameSignatureInMgl == null && gameSignaturesInMgl.Any())
                                    {
                                        var correctExeMatchesAnalysis = AnalyzeSignaturesForMatchingPath(processInfo.FilePath, gameSignaturesInMgl);
                                        if (correctExeMatchesAnalysis.Any())
                                        {
                                            gameSignatureInMgl = correctExeMatchesAnalysis.OrderByDescending(d => d.Value).First().Key;
                                        }

                                        this.logger?.Debug($"Failed so using best match: {gameSignatureInMgl}");
                                    }

                                    if (gameSignatureInMgl == null && gameSignaturesInMgl.Any())
                                    {
                                        gameSignatureInMgl = gameSignaturesInMgl.FirstOrDefault();
                                        this.logger?.Debug($"Failed so using first or default: {gameSignatureInMgl}");
                                    }

                                    if (gameSignatureInMgl != null)
                                    {
                                        // After recording the path, the signature is re-read by
                                        // GUID from the manager and that copy is reported as
                                        // started.
                                        var added = this.GameListAndSettingsManager.AddDetectedGame(
                                        filePath, null, gameSignatureInMgl.EntryGUID);
                                        this.logger?.Debug($"Added successfully = {added}");
                                        if (added)
                                        {
                                            gameSignature = this.GameListAndSettingsManager.GetGameSignature(gameSignatureInMgl.EntryGUID, null);
                                            this.logger?.Debug($"Getting back Game Signature = {gameSignature}");
                                            if (gameSignature != null)
                                            {
                                                var isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                                                // The count used here is the number of raw cache
                                                // hits, not the narrowed list.
                                                var allowLaunchHelperNotify = possibleMglSignatures.Count > 1
                                                                & isAntiCheatGame;

                                                this.logger?.Debug($"Could be anti-cheat game and using launch helper to notify in delayed start: isAntiCheatGame = {isAntiCheatGame}, allowLaunchHelperNotify = {allowLaunchHelperNotify}");
                                                this.logger?.Debug($"gameSignature = {gameSignature}, processInfo = {processInfo}");
                                                this.NotifyGameStartedEvent(
                                                processInfo,
                                                gameSignature,
                                                allowLaunchHelperNotify);
                                            }
                                        }
                                        else
                                        {
                                            // When recording fails, the signature is still
                                            // reported if the manager knows it, and launcher
                                            // handling runs as well unless it is anti-cheat; an
                                            // unknown signature counts as not anti-cheat.
                                            gameSignature = this.GameListAndSettingsManager.GetGameSignature(gameSignatureInMgl.EntryGUID, null);
                                            var isAntiCheatGame = false;
                                            if (gameSignature != null)
                                            {
                                                isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                                                var allowLaunchHelperNotify = possibleMglSignatures.Count > 1
                                                                & isAntiCheatGame;

                                                this.logger?.Debug($"Could be anti-cheat game and using launch helper to notify in delayed start: isAntiCheatGame = {isAntiCheatGame}, allowLaunchHelperNotify = {allowLaunchHelperNotify}");
                                                this.logger?.Debug($"gameSignature = {gameSignature}, processInfo = {processInfo}");
                                                this.NotifyGameStartedEvent(
                                                processInfo,
                                                gameSignature,
                                                allowLaunchHelperNotify);
                                            }

                                            if (!isAntiCheatGame)
                                            {
                                                this.ProcessLeagueOfLegendsLauncherStarted(processInfo);
                                            }
                                        }
                                    }

                                    this.logger?.Debug($"stop looking in delayed start: processInfo = {processInfo}");

                                    return;
                                });
                            }

                            // Synchronous counterpart of the task body above for the
                            // single-candidate case.
                            if (gameSignatureInMgl != null)
                            {
                                var added = this.GameListAndSettingsManager.AddDetectedGame(filePath, null, gameSignatureInMgl.EntryGUID);
                                this.logger?.Debug($"Added detected successfully = {added}");
                                if (added)
                                {
                                    gameSignature = this.GameListAndSettingsManager.GetGameSignature(gameSignatureInMgl.EntryGUID, null);
                                    if (gameSignature != null)
                                    {
                                        var isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                                        var allowLaunchHelperNotify = possibleMglSignatures.Count > 1
                                                        & isAntiCheatGame;

                                        this.logger?.Debug($"Could be anti-cheat game and using launch helper to notify NOT in delayed start: isAntiCheatGame = {isAntiCheatGame}, allowLaunchHelperNotify = {allowLaunchHelperNotify}");
                                        this.logger?.Debug($"gameSignature = {gameSignature}, processInfo = {processInfo}");
                                        this.NotifyGameStartedEvent(
                                        processInfo,
                                        gameSignature,
                                        allowLaunchHelperNotify);
                                        return;
                                    }
                                }
                                else
                                {
                                    gameSignature = this.GameListAndSettingsManager.GetGameSignature(gameSignatureInMgl.EntryGUID, null);
                                    var isAntiCheatGame = false;
                                    if (gameSignature != null)
                                    {
                                        isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                                    }

                                    // Recording failed: anti-cheat games are still reported as
                                    // started, everything else, including signatures the manager
                                    // does not know, goes to launcher handling.
                                    if (isAntiCheatGame)
                                    {
                                        var allowLaunchHelperNotify = possibleMglSignatures.Count > 1;

                                        this.logger?.Debug($"Could be anti-cheat game and using launch helper to notify NOT in delayed start: isAntiCheatGame = {isAntiCheatGame}, allowLaunchHelperNotify = {allowLaunchHelperNotify}");
                                        this.logger?.Debug(
                                        $"gameSignature = {gameSignature}, processInfo = {processInfo}");
                                        this.NotifyGameStartedEvent(
                                        processInfo,
                                        gameSignature,
                                        allowLaunchHelperNotify);
                                        return;
                                    }
                                    else
                                    {
                                        this.ProcessLeagueOfLegendsLauncherStarted(processInfo);
                                        return;
                                    }
                                }
                            }
                        }
                        else if (possibleInListMatches.Any())
                        {
                            // MGL narrowing produced nothing, so the first candidate passed in
                            // from the start handler is used, re-read by GUID; if the manager no
                            // longer knows it the method ends silently.
                            this.logger?.Debug("Didn't find a match in possibleMglSignatures, so using first one");
                            var firstInList = possibleInListMatches.FirstOrDefault();
                            gameSignature = this.GameListAndSettingsManager.GetGameSignature(firstInList.EntryGUID, null);
                            if (gameSignature != null)
                            {
                                var isAntiCheatGame = this.IsAntiCheatGame(gameSignature);
                                var allowLaunchHelperNotify = possibleInListMatches.Count > 1 & isAntiCheatGame;

                                this.logger?.Debug($"Could be anti-cheat game and using launch helper to notify: isAntiCheatGame = {isAntiCheatGame}, allowLaunchHelperNotify = {allowLaunchHelperNotify}");
                                this.logger?.Debug($"gameSignature = {gameSignature}, processInfo = {processInfo}");
                                this.NotifyGameStartedEvent(
                                processInfo,
                                gameSignature,
                                allowLaunchHelperNotify);
                                return;
                            }
                        }
                        else
                        {
                            // No MGL candidate and no list candidate: the process may still be a
                            // launcher.
                            this.ProcessLeagueOfLegendsLauncherStarted(processInfo);
                            return;
                        }
                    }
                    else
                    {
                        // Name not in the MGL filename cache at all, so only the launcher check
                        // remains.
                        this.ProcessLeagueOfLegendsLauncherStarted(processInfo);
                    }
                }
            }
        }

        /// <summary>
        /// PIDs are cast to uint for the event payload.
        /// </summary>
        protected virtual void NotifyChildStartedEvent(ProcessInfo childProcessInfo, ProcessInfo parentProcessInfo)
        {
            this.logger?.Debug(
                $"ChildStartedEvent: childProcessInfo = {childProcessInfo}, parentProcessInfo = {parentProcessInfo}");
            this.ChildStartedEvent?.Invoke(this, new ChildStartedEventArgs(new ChildStartPathPid
            {
                Pid = (uint)childProcessInfo.ProcessId,
                Path = childProcessInfo.FilePath,
                GamePid = (uint)parentProcessInfo.ProcessId,
                GamePath = parentProcessInfo.FilePath
            }));
        }

        /// <summary>
        /// Suppresses launcher-helper starts, rejects processes that turn out to be children,
        /// updates play count and last-played data, refreshes the stored launch exe, records the
        /// root under the write lock, then raises the start events.
        /// </summary>
        protected virtual void NotifyGameStartedEvent(ProcessInfo processInfo, GameSignature gameSignature, bool allowLaunchHelperNotify)
        {
            // A rooted path that appears inside LaunchHelper, when LaunchHelper does not also
            // contain LaunchExe, is treated as a helper. Example: helper C:\G\launcher.exe, exe
            // C:\G\game.exe, process C:\G\launcher.exe is routed to launcher handling;
            // allowLaunchHelperNotify overrides this.
            if (!allowLaunchHelperNotify && !string.IsNullOrEmpty(gameSignature.LaunchHelper)
            && Path.IsPathRooted(processInfo.FilePath)
            && gameSignature.LaunchHelper.ToLower().Contains(processInfo.FilePath.ToLower())
            && !gameSignature.LaunchHelper.ToLower().Contains(gameSignature.LaunchExe.ToLower()))
            {
                this.logger?.Debug($"Is LaunchHelper, so not notifying GameStarted: gameSignature = {gameSignature}, processInfo = {processInfo}");
                this.ProcessLeagueOfLegendsLauncherStarted(processInfo);
                return;
            }

            // The upgradeable lock here only protects the diagnostic listing of live games.
            this.myLock.EnterUpgradeableReadLock();

            try
            {
                this.LogMessage($"Number of live processes before notify: {this.liveProcesses.Count}");
                foreach (var live in this.liveProcesses.Keys)
                {
                    this.LogMessage($"Live process EntryGuid: {live}");
                }
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error checking if game has already started: {0}", e.Message);
            }
            finally
            {
                this.myLock.ExitUpgradeableReadLock();
            }

            // CheckIfChildProcess takes the write lock itself here because none is held yet.
            if (this.CheckIfChildProcess(processInfo, gameSignature))
            {
                this.logger?.Debug($"Is child process, so not notifying GameStarted: gameSignature = {gameSignature}, processInfo = {processInfo}");
                return;
            }

            var gameInfo = new GameInfo(gameSignature);
            var timeOfStart = DateTime.Now;
            // Play count rises only if the last interaction is more than two seconds old. Example:
            // a restart one second after the previous stop records no extra play.
            var lastInteractTime = this.GameListAndSettingsManager.GetUserLastInteractTime(gameInfo, null);
            if (timeOfStart - lastInteractTime > duplicateStartStopTimeSpan)
            {
                var totalTimesPlayed = this.GameListAndSettingsManager.GetUserTotalGameplayCount(gameInfo, null);
                this.GameListAndSettingsManager.SetUserTotalGameplayCount(gameInfo, ++totalTimesPlayed, null, false);
            }

            this.GameListAndSettingsManager.SetLastPlayedGame(gameInfo, timeOfStart, null);
            this.GameListAndSettingsManager.SetUserLastInteractTime(gameInfo, timeOfStart, null);

            // For a rooted, non-helper path the observed path is persisted as the launch exe, and
            // the re-read signature replaces the local one when its LaunchExe now differs.
            if (!gameSignature.LaunchHelper.ToLower().Contains(processInfo.FilePath.ToLower())
            && Path.IsPathRooted(processInfo.FilePath))
            {
                // Make sure this is the latest and greatest (accounting for PCGW quirks/incorrectness)
                this.GameListAndSettingsManager.UpdateGameSignatureLaunchExe(gameSignature, processInfo.FilePath, null);
                var tmpGs = this.GameListAndSettingsManager.GetGameSignature(gameSignature.EntryGUID, null);
                if (tmpGs != null
                && !gameSignature.LaunchExe.Equals(tmpGs.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Use the new and improved
                    gameSignature = tmpGs;
                }
            }

            // Continue Storing the pid and starttime of the process
            try
            {
                this.myLock.EnterWriteLock();

                this.LogMessage($"Number of live processes rechecking: {this.liveProcesses.Count}");
                foreach (var live in this.liveProcesses.Keys)
                {
                    this.LogMessage($"Live process EntryGuid: {live}");
                }

                // Rechecked under the write lock, where CheckIfChildProcess sees IsWriteLockHeld
                // and does not re-enter, since another game may have started since the first
                // check.
                if (!this.CheckIfChildProcess(processInfo, gameSignature))
                {
                    this.startedGames[processInfo.ProcessId] = gameSignature;
                    this.startedGamesTree[processInfo.ProcessId] = new ProcessInfoNode(processInfo, gameSignature.EntryGUID);
                    // A new root resets the game's live list to this PID alone, replacing any
                    // earlier list for the same EntryGUID.
                    this.liveProcesses[gameSignature.EntryGUID] = new List<int> { processInfo.ProcessId };

                    this.LogMessage($"Number of live processes at notify: {this.liveProcesses.Count}");
                    foreach (var live in this.liveProcesses.Keys)
                    {
                        this.LogMessage($"Live process EntryGuid: {live}");
                    }
                }
                else
                {
                    // Returning inside try still runs the finally, and no start events are raised
                    // for a late-detected child.
                    return;
                }
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error setting startedGames dictionary for a started game: {0}", e.Message);
            }
            finally
            {
                this.myLock.ExitWriteLock();
            }

            this.logger?.Debug($"NotifyGameStarted: {gameSignature}");
            // Events are raised outside the lock in a fixed order: plain start, running-count JSON
            // update, start with PID, then the league start for matching display names.
            this.GameStartedEvent?.Invoke(this, new GameSignatureEventArgs(gameSignature));
            this.NotifyGameStartedEventToRegistry();

            this.GameStartedWithPidEvent?.Invoke(
                this,
                new GameSignatureWithPidEventArgs(new GameSignatureWithPid { Pid = (uint)processInfo.ProcessId, Signature = gameSignature }));

            if (gameSignature.DisplayName.ToLower().Contains("league of legends"))
            {
                this.LeagueOfLegendsStartedEvent?.Invoke(this, new GameSignatureWithPidEventArgs(new GameSignatureWithPid { Pid = (uint)processInfo.ProcessId, Signature = gameSignature }));
            }
        }

        /// <summary>
        /// Throws when the PID no longer exists; ExtractMatchingSignature relies on its catch for
        /// that.
        /// </summary>
        private string GetProcessPath(int processId)
        {
            var process = Process.GetProcessById(processId);
            var path = this.processExtractor.GetFilePath(process);
            return path;
        }

        /// <summary>
        /// Rebuilds the whole cache under the write lock, taking blacklistLock inside it. Each name
        /// that becomes a new key is dropped from the blacklist, and the extractor's ignore list is
        /// reset afterwards so previously ignored processes of that name are looked at again.
        /// </summary>
        protected virtual void CacheFileNames()
        {
            try
            {
                this.filenameCacheLock.EnterWriteLock();
                this.filenameCache = new Dictionary<string, HashSet<Guid>>(StringComparer.CurrentCultureIgnoreCase);
                var resetIgnoreList = false;
                lock (this.blacklistLock)
                {
                    foreach (var signature in this.GameListAndSettingsManager.MasterGameListDictionary.Values)
                    {
                        foreach (var f in this.gameSignatureHelper.GetAllPossibleFilenames(signature))
                        {

                            // Several MGL entries may share a file name; each adds its GUID to the
                            // same set.
                            if (this.filenameCache.TryGetValue(f, out var guids))
                            {
                                guids.Add(signature.EntryGUID);
                            }
                            else
                            {
                                guids = new HashSet<Guid>();
                                guids.Add(signature.EntryGUID);
                                this.filenameCache.Add(f, guids);

                                if (this.blackListedExes.Contains(f))
                                {
                                    this.blackListedExes.Remove(f);
                                    resetIgnoreList = true;
                                }
                            }

                        }
                    }
                }

                if (resetIgnoreList)
                {
                    this.processExtractor.ResetIgnoredProcessNames();
                }

            }
            catch (Exception)
            {
                // On failure the cache keeps whatever was built so far and no ignore-list reset
                // happens.
                return;
            }
            finally
            {
                if (this.filenameCacheLock.IsWriteLockHeld)
                {
                    this.filenameCacheLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Tries strategies in order: a unique exact path match returns at once; then two-version
        /// disambiguation, command-line comparison, anti-cheat rules, a unique LaunchExe, the live
        /// process path, folder containment and finally display-name word overlap. The two-version
        /// rule needs a rooted path and the anti-cheat rules a non-rooted one, so they never both
        /// apply.
        /// </summary>
        protected virtual GameSignature ExtractMatchingSignature(
            ProcessInfo processInfo,
            List<GameSignature> gameSignatures)
        {
            // Try exact match first
            GameSignature gameSignature = null;
            var launchPath = string.Empty;

            if (!string.IsNullOrEmpty(processInfo.FilePath))
            {
                this.LogMessage("Checking signatures for an exact match");

                // Only a single exact match is accepted; two exact matches fall through to the
                // weaker rules.
                var gameSignaturesExactMatch =
                gameSignatures.Where(g => this.IsLaunchExeOrLaunchHelperExactMatch(g, processInfo.FilePath))
                .ToList();

                this.LogMessage($"Number of exact matches found: {gameSignaturesExactMatch.Count}");
                if (gameSignaturesExactMatch.Count == 1)
                {
                    gameSignature = gameSignaturesExactMatch[0];
                }
            }

            if (gameSignature != null)
            {
                this.LogMessage($"Using exact match: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                return gameSignature;
            }

            string commandLine = null;

            #region Gog and non-Steam games

            // Steam version if we're down to only two choices
            if (gameSignatures.Count == 2 && gameSignatures.Any(s => s.SourceEx == GameSignature.GameSourceEx.PRELOAD)
            && gameSignatures.Any(s => s.SourceEx != GameSignature.GameSourceEx.PRELOAD) && Path.IsPathRooted(processInfo.FilePath))
            {
                // Applies only with exactly two candidates, one PRELOAD-sourced and one not, and a
                // rooted path. A path containing the steamapps\common segment picks the PRELOAD
                // one, any other path the other one.
                try
                {
                    if (processInfo.FilePath.ToLower().Contains("\\steamapps\\common"))
                    {
                        gameSignature =
                            gameSignatures.FirstOrDefault(s => s.SourceEx == GameSignature.GameSourceEx.PRELOAD);
                        if (gameSignature != null)
                        {
                            this.LogMessage(
                                $"Using Steam version of same game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                        }
                    }
                    else
                    {
                        gameSignature = gameSignatures.FirstOrDefault(
                            s => s.SourceEx != GameSignature.GameSourceEx.PRELOAD);
                        if (gameSignature != null)
                        {
                            this.LogMessage(
                                $"Using non-Steam version of same game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                        }
                    }
                }
                catch (Exception)
                {
                    gameSignature = null;
                }
            }

            #endregion Gog and non-Steam games

            #region commandline comparison

            // Try to compare the commandlines (this commonly matches emulated games)
            if (gameSignatures.Any(g => !string.IsNullOrEmpty(g.LaunchParams)) && !string.IsNullOrEmpty(commandLine))
            {
                foreach (var thisGameSignature in gameSignatures.Where(g => !string.IsNullOrEmpty(g.LaunchParams)))
                {
                    if (commandLine.Equals(thisGameSignature.LaunchParams.Trim(),
                    StringComparison.CurrentCultureIgnoreCase))
                    {
                        gameSignature = thisGameSignature;
                        this.LogMessage($"Using match with LaunchParams: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}, LaunchParams = {gameSignature.LaunchParams}");
                        break;
                    }
                }
            }

            #endregion commandline comparison

            #region anti-cheat game

            // Anti-Cheat Protected Games (the most common ones)
            if (gameSignatures.All(g => !string.IsNullOrEmpty(g.GameInfoRIG)) && !Path.IsPathRooted(processInfo.FilePath))
            {
                // Reached when every candidate has a GameInfoRIG and the path is not rooted; the
                // single candidate that has a LaunchExe is chosen.
                var antiCheatGameWithExe = gameSignatures.Where(g => !string.IsNullOrEmpty(g.LaunchExe)).ToList();
                if (antiCheatGameWithExe.Count == 1)
                {
                    gameSignature = antiCheatGameWithExe[0];
                    this.LogMessage($"Using previously found anti-cheat game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                }
            }

            // For non-rooted paths, a unique RIG candidate with a LaunchExe wins. Otherwise the
            // candidates are looked up among running games, and exactly one running entry decides.
            if (!Path.IsPathRooted(processInfo.FilePath))
            {
                var antiCheatGameWithExe =
                gameSignatures.Where(g => !string.IsNullOrEmpty(g.GameInfoRIG) && !string.IsNullOrEmpty(g.LaunchExe)).ToList();
                if (antiCheatGameWithExe.Count == 1)
                {
                    gameSignature = antiCheatGameWithExe[0];
                    this.LogMessage($"Using previously found anti-cheat game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                }
                else
                {
                    var processedGames = new List<GameSignature>();
                    foreach (var foundPreviously in antiCheatGameWithExe)
                    {
                        var previouslyProcessed =
                        this.startedGames.Values.Where(g => g.EntryGUID == foundPreviously.EntryGUID);
                        processedGames.AddRange(previouslyProcessed);
                    }

                    if (processedGames.Count == 1)
                    {
                        gameSignature = processedGames[0];
                        this.LogMessage($"Using previously found anti-cheat game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                    }
                }
            }

            // Previously found game by exe
            if (gameSignature == null && Path.IsPathRooted(processInfo.FilePath))
            {
                // With a rooted path, the only candidate that has any LaunchExe is chosen.
                var gamesWithExe = gameSignatures.Where(g => !string.IsNullOrEmpty(g.LaunchExe)).ToList();
                if (gamesWithExe.Count == 1)
                {
                    gameSignature = gamesWithExe[0];
                    this.LogMessage($"Using previously found game: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}");
                }
            }

            #endregion anti-cheat game

            if (gameSignature == null)
            {
                try
                {
                    // Throws if the process has exited, so the catch yields null. Otherwise the
                    // path read through processExtractor must equal a LaunchExe ignoring case; a
                    // null LaunchExe also throws into that catch.
                    Process.GetProcessById(processInfo.ProcessId);
                    launchPath = this.GetProcessPath(processInfo.ProcessId);
                    gameSignature = gameSignatures.FirstOrDefault(g => g.LaunchExe.Equals(launchPath, StringComparison.CurrentCultureIgnoreCase));
                    if (gameSignature != null)
                    {
                        this.LogMessage($"Using match with MainWindowTitle: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}, LaunchParams = {gameSignature.LaunchParams}");
                    }
                }
                catch (Exception)
                {
                    gameSignature = null;
                }
            }

            if (gameSignature == null)
            {
                // Picks the first candidate whose folder string for its own source occurs in the
                // lowercased process path.
                gameSignature = gameSignatures.Find(
                    g =>
                    {
                        if (processInfo.FilePath.ToLowerInvariant().Contains(g.ToFolderString(g.SourceEx).ToString().ToLowerInvariant()))
                        {
                            return true;
                        }
                        return false;
                    });
            }

            // Last resort: scores each DisplayName by how many space-separated words also occur in
            // ProcessName, ignoring case. Example: process name Foo Bar scores Foo Bar Deluxe 2
            // and Foo 1. OrderByDescending is stable, so ties keep list order.
            if (gameSignature == null)
            {
                var nameParts =
                new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                try
                {
                    var tmpSplit = processInfo.ProcessName.Split(' ');
                    foreach (var tmp in tmpSplit)
                    {
                        nameParts.Add(tmp);
                    }
                }
                catch (Exception)
                {
                    nameParts =
                    new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                }

                gameSignature = gameSignatures.OrderByDescending(g =>
                {
                    var maxScore = 0;
                    var matchingParts = g.DisplayName.Split(' ');
                    foreach (var matching in matchingParts)
                    {
                        if (nameParts.Contains(matching))
                        {
                            maxScore++;
                        }
                    }
                    return maxScore;
                }).FirstOrDefault();

                // The winner's score is recomputed so a best score of zero is rejected rather than
                // returning an unrelated first candidate.
                if (gameSignature != null)
                {
                    var bestScore = 0;
                    var matchingParts = gameSignature.DisplayName.Split(' ');
                    foreach (var matching in matchingParts)
                    {
                        if (nameParts.Contains(matching))
                        {
                            bestScore++;
                        }
                    }

                    if (bestScore == 0)
                    {
                        gameSignature = null;
                    }
                    else
                    {
                        this.LogMessage($"Using best match with ProcessName: DisplayName = {gameSignature.DisplayName}, EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}, LaunchParams = {gameSignature.LaunchParams}, ProcessName = {processInfo.ProcessName}");
                    }
                }
            }

            return gameSignature;
        }

        private void NotifyGameStartedEventToRegistry()
        {
            this.NotifyGameEventToRegistry();
        }

        private void NotifyGameStoppedEventToRegistry()
        {
            this.NotifyGameEventToRegistry();
        }

        /// <summary>
        /// Writes the current running-game count and a local timestamp in yyyy-MM-dd HH:mm:ss form
        /// through JsonHelper. Nothing is written when the manager or its running list is null, and
        /// write failures are only logged.
        /// </summary>
        private void NotifyGameEventToRegistry()
        {
            var runningGameCount = "RunningCount";
            var lastUpdate = "LastUpdate";
            var lastUpdateDate = DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
            if (this.GameListAndSettingsManager != null)
            {
                var runningGames = this.GameListAndSettingsManager.GetRunningGames(null);
                if (runningGames != null)
                {
                    try
                    {
                        JsonHelper.SetGmsJsonInfo(runningGameCount, runningGames.Count.ToString());
                        JsonHelper.SetGmsJsonInfo(lastUpdate, lastUpdateDate);
                    }
                    catch (Exception ex)
                    {
                        this.logger.ErrorFormat("Write RunningGames failed.", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Updates play statistics when the game has settings, removes the root's tracking entries
        /// under the write lock, then raises the stop events outside it.
        /// </summary>
        protected virtual void NotifyGameStoppedEvent(int pid, GameSignature gameSignature)
        {
            var gameInfo = new GameInfo(gameSignature);
            var endtime = DateTime.Now;
            var duration = default(TimeSpan);
            if (this.GameListAndSettingsManager.GetGameSettings(gameInfo, null) != null)
            {
                // Update Playing Time
                var lastInteractTime = this.GameListAndSettingsManager.GetUserLastInteractTime(gameInfo, null);
                // The last interaction was set to the start time by NotifyGameStartedEvent, so
                // this is normally the session length.
                duration = endtime - lastInteractTime;
                this.logger?.Debug($"now: {endtime}");
                this.logger?.Debug($"lastInteractTime: {lastInteractTime}");
                this.logger?.Debug($"this time Played: {duration.TotalSeconds}");

                // Sessions of two seconds or less add no play time, but last played and last
                // interaction are still updated below.
                if (duration > duplicateStartStopTimeSpan)
                {
                    var totalTimePlayed = this.GameListAndSettingsManager.GetUserTotalPlayedTime(gameInfo, null);
                    this.logger?.Debug($"previous Seconds Played: {totalTimePlayed}");
                    if (totalTimePlayed < 0)
                    {
                        totalTimePlayed = 0;
                    }

                    // Example with the caps: a stored total of 1,000 plus a 3,600-second session
                    // becomes 4,600; a 40-day session is clamped to 2,592,000 seconds; a sum above
                    // 311,040,000 is stored as exactly that.
                    if (totalTimePlayed > this.MaxSupportedTotalPlayerTime)
                    {
                        totalTimePlayed = 0;
                    }

                    if (duration.TotalSeconds < 0.0)
                    {
                        duration = TimeSpan.Zero;
                    }

                    if (duration.TotalSeconds > this.MaxSupportedSinglePlayerTime)
                    {
                        duration = TimeSpan.FromSeconds(this.MaxSupportedSinglePlayerTime);
                    }

                    var totalSeconds = 0;
                    if (totalTimePlayed + (int)duration.TotalSeconds > this.MaxSupportedTotalPlayerTime)
                    {
                        totalSeconds = this.MaxSupportedTotalPlayerTime;
                    }
                    else
                    {
                        totalSeconds = totalTimePlayed + (int)duration.TotalSeconds;
                    }

                    this.logger?.Debug($"total Seconds Played: {totalSeconds}");
                    this.GameListAndSettingsManager.SetUserTotalPlayedTime(gameInfo, totalSeconds, null, false);
                }

                this.GameListAndSettingsManager.SetLastPlayedGame(gameInfo, endtime, null);
                this.GameListAndSettingsManager.SetUserLastInteractTime(gameInfo, endtime, null);
            }

            try
            {
                this.myLock.EnterWriteLock();
                // Removes only the root PID; the game's whole live list is dropped by GUID below
                // whatever PID was passed.
                this.startedGames.Remove(pid);

                if (this.startedGamesTree.TryGetValue(pid, out var processInfoNode))
                {
                    // Marks the tree node stopped before it is removed, so holders of a snapshot
                    // taken earlier can see it.
                    processInfoNode.Stopped();
                }

                this.startedGamesTree.Remove(pid);
                this.liveProcesses.Remove(gameSignature.EntryGUID);
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error setting startedGames dictionary for a stopped game: {0}", e.Message);
            }
            finally
            {
                this.myLock.ExitWriteLock();
            }

            this.logger?.Debug($"NotifyGameStopped: {gameSignature}");
            this.GameStoppedEvent?.Invoke(this, new GameSignatureEventArgs(gameSignature));
            this.NotifyGameStoppedEventToRegistry();

            this.GameStoppedWithPidEvent?.Invoke(
                this,
                new GameSignatureWithPidEventArgs(new GameSignatureWithPid { Pid = (uint)pid, Signature = gameSignature }));

            this.GameStoppedWithDurationEvent?.Invoke(
                this,
                new GameSignatureWithDurationEventArgs(new GameSignatureWithDuration
                {
                    Duration = duration,
                    Signature = gameSignature
                }));

            if (gameSignature.DisplayName.ToLower().Contains("league of legends"))
            {
                this.LeagueOfLegendsStoppedEvent?.Invoke(this, new GameSignatureWithPidEventArgs(new GameSignatureWithPid { Pid = (uint)pid, Signature = gameSignature }));
            }
        }

        /// <summary>
        /// Records the launcher PID and counts launchers per EntryGUID under the write lock. The
        /// started event fires only when the count becomes 1; a second launcher of the same game
        /// raises nothing.
        /// </summary>
        protected virtual void NotifyLeagueOfLegendsLauncherStartedEvent(
ProcessInfo processInfo,
GameSignatureWithPath gameSignature)
        {
            var notify = false;
            try
            {
                this.myLock.EnterWriteLock();

                this.lolLauncherStartedSignatures[processInfo.ProcessId] = gameSignature;
                if (!this.lolLauncherEventCount.TryGetValue(gameSignature.Signature.EntryGUID, out var lolEvent))
                {
                    this.lolLauncherEventCount[gameSignature.Signature.EntryGUID] = 1;
                    lolEvent = 1;
                }
                else
                {
                    lolEvent += 1;
                    this.lolLauncherEventCount[gameSignature.Signature.EntryGUID] = lolEvent;
                }

                notify = lolEvent == 1;
                this.LogMessage($"League of Legends Launcher Started: EntryGuid = {gameSignature.Signature.EntryGUID}, Count = {lolEvent}");
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error setting lolLauncherStartedSignatures dictionary for a stopped League of Legends launcher: {0}", e.Message);
            }
            finally
            {
                this.myLock.ExitWriteLock();
            }

            if (notify)
            {
                this.LeagueOfLegendsLauncherStartedEvent?.Invoke(
    this,
    new GameSignatureWithPathEventArgs(gameSignature));
            }
        }

        /// <summary>
        /// Forgets the PID and lowers the per-game count. The stopped event fires when the count
        /// reaches 0, including for a GUID that had no count, which is set to 0 and reported.
        /// </summary>
        protected virtual void NotifyLeagueOfLegendsLauncherStoppedEvent(
ProcessInfo processInfo,
GameSignatureWithPath gameSignature)
        {
            var notify = false;
            try
            {
                this.myLock.EnterWriteLock();

                this.lolLauncherStartedSignatures.Remove(processInfo.ProcessId);
                if (!this.lolLauncherEventCount.TryGetValue(gameSignature.Signature.EntryGUID, out var lolEvent))
                {
                    this.lolLauncherEventCount[gameSignature.Signature.EntryGUID] = 0;
                    lolEvent = 0;
                }
                else
                {
                    lolEvent -= 1;
                    this.lolLauncherEventCount[gameSignature.Signature.EntryGUID] = lolEvent;
                }

                notify = lolEvent == 0;
                this.LogMessage($"League of Legends Launcher Stopped: EntryGuid = {gameSignature.Signature.EntryGUID}, Count = {lolEvent}");
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error setting lolLauncherStartedSignatures dictionary for a stopped League of Legends launcher: {0}", e.Message);
            }
            finally
            {
                this.myLock.ExitWriteLock();
            }

            if (notify)
            {
                this.LeagueOfLegendsLauncherStoppedEvent?.Invoke(
this,
new GameSignatureWithPathEventArgs(gameSignature));
            }
        }

        /// <summary>
        /// A new master list means new possible file names, so the cache and the blacklist pruning
        /// are redone.
        /// </summary>
        protected virtual void OnMasterGameListUpdatedEvent(object sender, GameListPathEventArgs args)
        {
            this.CacheFileNames();
        }

        /// <summary>
        /// Decides whether a process with no game match is a launcher, by a file name ending in
        /// lolclient.exe or equal to a LaunchHelper component file name of a known signature. A
        /// launcher is tied to the signature whose LaunchExe shares the most leading directories
        /// with its path; anything else is counted as a possible blacklist entry.
        /// </summary>
        protected virtual void ProcessLeagueOfLegendsLauncherStarted(ProcessInfo processInfo)
        {
            var fileName = Path.GetFileName(processInfo.FilePath) ?? string.Empty;
            var possibleLeagueOfLegendsLauncher = this.leagueOfLegendsSignatures.Any(
            s => this.gameSignatureHelper.GetComponents(s.LaunchHelper)
            .Any(
                l =>
                {
                    string fname = null;
                    try
                    {
                        // Components that are not valid paths are skipped instead of failing the
                        // whole check.
                        fname = Path.GetFileName(l);
                    }
                    catch (Exception)
                    {
                    }

                    return !string.IsNullOrEmpty(fname) && fname.Equals(fileName, StringComparison.CurrentCultureIgnoreCase);
                }));
            if (processInfo.FilePath.EndsWith("lolclient.exe", StringComparison.CurrentCultureIgnoreCase)
            || possibleLeagueOfLegendsLauncher)
            {
                var pathParts = processInfo.FilePath.Split(
                new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
                GameSignature foundLolGameSignature = null;
                GameSignatureWithPath foundLolGameSignatureWithPath = null;
                // A signature needs at least two matching components after the first to win.
                // Example: C:\Games\Foo\client.exe against C:\Games\Foo\game.exe matches Games and
                // Foo, then stops at the file name, giving 2.
                var matchingLolParts = 1;
                try
                {
                    this.myLock.EnterUpgradeableReadLock();
                    // In a 64-bit process the folder name comes from the environment; in a 32-bit
                    // one the literal Program Files is used, so both the 64-bit and x86 folder
                    // names are known for the skip rule below.
                    var programFiles = Environment.Is64BitProcess
                                        ? Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
                                        : "Program Files";
                    var programFilesX86 =
                        Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                    foreach (var leagueOfLegendsSignature in this.leagueOfLegendsSignatures)
                    {
                        if (!string.IsNullOrEmpty(leagueOfLegendsSignature.LaunchExe))
                        {
                            var launchSignatureParts = leagueOfLegendsSignature.LaunchExe.Split(
                            new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar },
                            StringSplitOptions.RemoveEmptyEntries);
                            var numberMatching = 0;
                            for (var i = 0; i < launchSignatureParts.Length && i < pathParts.Length; i++)
                            {
                                // The first component, normally the drive, must be equal for any
                                // counting to happen, but it is not itself counted.
                                if (i == 0)
                                {
                                    if (launchSignatureParts[0].Equals(pathParts[0], StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        continue;
                                    }

                                    break;
                                }

                                // A position where either side is a Program Files folder name is
                                // skipped without counting or stopping, so x86 and 64-bit installs
                                // can still match on the remaining components.
                                if (!launchSignatureParts[i].Equals(programFiles, StringComparison.CurrentCultureIgnoreCase)
                                && !launchSignatureParts[i].Equals(programFilesX86, StringComparison.CurrentCultureIgnoreCase)
                                && !pathParts[i].Equals(programFiles, StringComparison.CurrentCultureIgnoreCase)
                                && !pathParts[i].Equals(programFilesX86, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (!launchSignatureParts[i].Equals(
                                    pathParts[i],
                                    StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        break;
                                    }

                                    numberMatching++;
                                }
                            }

                            if (numberMatching > matchingLolParts)
                            {
                                foundLolGameSignature = leagueOfLegendsSignature;
                                matchingLolParts = numberMatching;
                            }
                        }
                    }

                    if (foundLolGameSignature != null)
                    {
                        foundLolGameSignatureWithPath = new GameSignatureWithPath
                        {
                            Signature = foundLolGameSignature,
                            Path = processInfo.FilePath
                        };
                    }
                }
                catch (Exception e)
                {
                    this.logger.ErrorFormat(
                        "Error finding matching League of Legends GameSignature for LolClient.exe: {0}",
                        e.Message);
                }
                finally
                {
                    if (this.myLock.IsUpgradeableReadLockHeld)
                    {
                        this.myLock.ExitUpgradeableReadLock();
                    }
                }

                if (foundLolGameSignatureWithPath != null)
                {
                    this.NotifyLeagueOfLegendsLauncherStartedEvent(processInfo, foundLolGameSignatureWithPath);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    // Counts per file name ignoring case; with MaxLogSkip at 20 the suggestion is
                    // logged at the 40th, 60th and later multiples only.
                    if (!this.considerBlackList.TryGetValue(fileName, out var counter))
                    {
                        counter = 0;
                    }

                    this.considerBlackList[fileName] = ++counter;
                    if (counter > MaxLogSkip && counter % MaxLogSkip == 0)
                    {
                        this.logger?.Debug($"Non-game process ({fileName}) started {counter} times. Consider blacklisting.");
                    }
                }
            }
        }

        /// <summary>
        /// The lists are fetched before taking the write lock, and the signature list is replaced
        /// as a whole, so readers never see the previous and new entries mixed.
        /// </summary>
        protected virtual void UpdateLeagueOfLegendsSignatures()
        {
            var localGameList = this.GameListAndSettingsManager.GetLocalGameList(null);
            var userGameList = this.GameListAndSettingsManager.GetUserGameList(null);
            try
            {
                this.myLock.EnterWriteLock();
                this.leagueOfLegendsSignatures = new List<GameSignature>();
                if (localGameList != null)
                {
                    this.leagueOfLegendsSignatures.AddRange(
                    localGameList.Where(g => g.DisplayName.ToLower().Contains("league of legends")));
                }

                if (userGameList != null)
                {
                    this.leagueOfLegendsSignatures.AddRange(
                    userGameList.Where(g => g.DisplayName.ToLower().Contains("league of legends")));
                }
            }
            catch (Exception e)
            {
                this.logger.ErrorFormat("Error getting list of League of Legend GameSignatures: {0}", e.Message);
            }
            finally
            {
                if (this.myLock.IsWriteLockHeld)
                {
                    this.myLock.ExitWriteLock();
                }
            }
        }

        #endregion virtuals

        #region uses

        /// <summary>
        /// Scores only candidates whose LaunchHelper contains the process file name, a
        /// case-sensitive substring test. Each semicolon-separated helper path not found in
        /// LaunchHelperExcludables is scored by ExtractNumberOfMatchingDirectories, and the highest
        /// score per candidate is kept; candidates without a helper are absent from the result.
        /// </summary>
        private Dictionary<GameSignature, int> AnalyzeSignaturesForMatchingPath(string filePath, List<GameSignature> gameSignatures)
        {
            var Score = new Dictionary<GameSignature, int>();
            foreach (var g in gameSignatures)
            {
                var name = Path.GetFileName(filePath);
                if (!string.IsNullOrEmpty(g.LaunchHelper))
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        if (g.LaunchHelper.Contains(name))
                        {
                            foreach (var launchHelperPath in g.LaunchHelper?.Split(';') ?? new string[] { })
                            {
                                if (!string.IsNullOrEmpty(g.LaunchHelperExcludables) && g.LaunchHelperExcludables.Contains(launchHelperPath))
                                {
                                    ;
                                }
                                else
                                {
                                    var matched = this.ExtractNumberOfMatchingDirectories(filePath, launchHelperPath);
                                    if (!Score.TryGetValue(g, out var existing) || matched > existing)
                                    {
                                        Score[g] = matched;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return Score;
        }

        // Return true for a child process (and search first so if a child or parent this is faster)
        private bool CheckIfChildProcess(ProcessInfo processInfo, GameSignature gameSignature)
        {
            // Considers only games that already have a live list. The process is offered to each
            // running tree with the game's GUID; on acceptance the child mappings are recorded as
            // in ProcessFoundGameSignature, but only LaunchHelperExcludables, not LaunchHelper,
            // are dropped from the live list.
            var isChild = false;
            if (this.liveProcesses.ContainsKey(gameSignature.EntryGUID))
            {
                foreach (var parentProcessNode in this.startedGamesTree.Values.ToList())
                {
                    lock (parentProcessNode)
                    {
                        if (parentProcessNode.AddChild(processInfo, 0, gameSignature.EntryGUID))
                        {
                            this.NotifyChildStartedEvent(processInfo, parentProcessNode.ProcessInfo);
                            var childPid = processInfo.ProcessId;
                            var parentPid = parentProcessNode.ProcessInfo.ProcessId;
                            // Lets this run both from NotifyGameStartedEvent's write-locked
                            // section and without a lock; the write lock is entered and released
                            // only when this call took it.
                            var tookWriteLock = !this.myLock.IsWriteLockHeld;
                            try
                            {
                                if (tookWriteLock)
                                {
                                    this.myLock.EnterWriteLock();
                                }

                                var parentGameSignature = this.startedGames[parentPid];
                                this.childToGameSignatureMap[childPid] = parentGameSignature;
                                this.childToParentMap[childPid] = parentPid;
                                var liveProcesses = this.liveProcesses[parentGameSignature.EntryGUID];
                                if (liveProcesses != null)
                                {
                                    lock (liveProcesses)
                                    {
                                        liveProcesses.Add(childPid);
                                    }
                                }
                                else
                                {
                                    liveProcesses = new List<int> { childPid };
                                    this.liveProcesses[parentGameSignature.EntryGUID] = liveProcesses;
                                }

                                if (!string.IsNullOrEmpty(parentGameSignature.LaunchHelperExcludables))
                                {
                                    var ignore = this.gameSignatureHelper.GetComponents(parentGameSignature.LaunchHelperExcludables);
                                    foreach (var exc in ignore)
                                    {
                                        try
                                        {
                                            var excIgnoreName = Path.GetFileName(exc);
                                            var processName = Path.GetFileName(processInfo.FilePath);
                                            if (!string.IsNullOrEmpty(excIgnoreName) && !string.IsNullOrEmpty(processName)
                                            && excIgnoreName.Equals(processName, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                liveProcesses.Remove(childPid);
                                                break;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            this.logger.ErrorFormat("Error checking if child process is a launch helper excludable ({0}): {1}",
                                            processInfo.FilePath, ex.Message);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.ErrorFormat("Error setting up parent/child PID mapping: {0}", ex.Message);
                            }
                            finally
                            {
                                if (tookWriteLock)
                                {
                                    this.myLock.ExitWriteLock();
                                }
                            }

                            isChild = true;
                            break;
                        }
                    }
                }
            }

            return isChild;
        }

        /// <summary>
        /// Walks the process path backwards from the file name, growing a suffix and testing
        /// whether the signature path contains it, case-sensitively. The counter is raised before
        /// each test, so the first failing component is counted too. Example: x.exe against helper
        /// y.exe gives 1.
        /// </summary>
        private int ExtractNumberOfMatchingDirectories(string filePath, string gameSigPath)
        {
            var paths = filePath.Split(Path.DirectorySeparatorChar);
            var combinedPath = string.Empty;
            var numberOfDirectoriesMatched = 0;
            // Index 0, normally the drive, is never part of the suffix, and only
            // DirectorySeparatorChar splits the path.
            for (var i = paths.Any() ? paths.Count() - 1 : 0; i > 0; i--)
            {
                combinedPath = Path.Combine(paths[i], combinedPath);
                numberOfDirectoriesMatched++;
                if (!gameSigPath.Contains(combinedPath))
                {
                    break;
                }
            }

            return numberOfDirectoriesMatched;
        }

        /// <summary>
        /// Returns the candidates that match the executable through the four helper checks. It then
        /// adds candidates whose launch helper matches this exe, provided a probe built from their
        /// default folders resolves, through FixLaunchExe, to an existing game file different from
        /// the helper path.
        /// </summary>
        private List<GameSignature> FindLaunchHelperMatches(
        GameSignature signature,
        List<GameSignature> possibleMglSignatures)
        {
            var gameSignatureInMgl = new List<GameSignature>();
            var fileName = string.Empty;
            try
            {
                fileName = Path.GetFileName(signature.LaunchExe);
            }
            catch (Exception)
            {
                fileName = string.Empty;
            }

            // An empty or unparsable launch path yields no candidates rather than matching
            // everything.
            if (string.IsNullOrEmpty(fileName))
            {
                return gameSignatureInMgl;
            }

            gameSignatureInMgl =
            possibleMglSignatures
            .Where(
                s => this.gameSignatureHelper.IsLaunchExeOrUrlMatching(s, signature)
                || this.gameSignatureHelper.IsDefaultExesMatching(s, signature)
                || this.gameSignatureHelper.IsLaunchExeMatchingOtherDefaultAndRunningExes(signature, s)
                || this.gameSignatureHelper.GetMatchingAlternativeExe(s, fileName) != null)
            .ToList();

            var possible =
            possibleMglSignatures.Where(s => this.gameSignatureHelper.IsLaunchExeMatchingOtherLaunchHelper(signature, s))
            .ToList().Except(gameSignatureInMgl);

            foreach (var p in possible)
            {
                var diffGameSig = new GameSignature();
                diffGameSig.LaunchHelper = signature.LaunchExe;
                diffGameSig.LaunchExe = signature.LaunchExe;
                diffGameSig.DefaultFolderExe = p.DefaultFolderExe;
                diffGameSig.DefaultFolderExe32 = p.DefaultFolderExe32;
                this.gameSignatureHelper.FixLaunchExe(diffGameSig);
                // Accepts the candidate only when its installed game exe exists on disk and is a
                // different file from the running helper.
                if (!string.IsNullOrEmpty(diffGameSig.LaunchExe) && File.Exists(diffGameSig.LaunchExe)
                && !diffGameSig.LaunchHelper.Equals(diffGameSig.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                {
                    gameSignatureInMgl.Add(p);
                }
            }

            return gameSignatureInMgl;
        }

        /// <summary>
        /// A missing or non-numeric GameInfoRIG means not anti-cheat; otherwise the RigAntiCheat
        /// bit decides. Example: "abc" and "0" both give false.
        /// </summary>
        private bool IsAntiCheatGame(GameSignature gameSignature)
        {
            if (string.IsNullOrEmpty(gameSignature.GameInfoRIG))
            {
                return false;
            }

            var isNumber = int.TryParse(gameSignature.GameInfoRIG, out var rigCode);
            if (!isNumber)
            {
                return false;
            }

            return (rigCode & RigAntiCheat) > 0;
        }

        /// <summary>
        /// Exact full-path equality ignoring case, first with LaunchExe and then with any
        /// LaunchHelper component not listed as excludable.
        /// </summary>
        private bool IsLaunchExeOrLaunchHelperExactMatch(GameSignature gameSignature, string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            this.LogMessage("Checking for an exact match: filePath = " + filePath);

            var exactMatch = filePath.Equals(gameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase);

            this.LogMessage(
                $"EntryGuid = {gameSignature.EntryGUID}, LaunchExe = {gameSignature.LaunchExe}, Match = {exactMatch}");

            if (!exactMatch && !string.IsNullOrEmpty(gameSignature.LaunchHelper))
            {
                this.LogMessage("LaunchHelper = " + gameSignature.LaunchHelper);
                this.LogMessage("LaunchHelperExcludables = " + gameSignature.LaunchHelperExcludables);
                var launchHelpers =
                new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                foreach (var name in this.gameSignatureHelper.GetComponents(gameSignature.LaunchHelper))
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        launchHelpers.Add(name);
                    }
                }

                if (!string.IsNullOrEmpty(gameSignature.LaunchHelperExcludables))
                {
                    var excludableNames = this.gameSignatureHelper.GetComponents(gameSignature.LaunchHelperExcludables);
                    foreach (var name in excludableNames)
                    {
                        if (!string.IsNullOrEmpty(name))
                        {
                            _ = launchHelpers.Remove(name);
                        }
                    }
                }

                exactMatch = launchHelpers.Any(
                h => filePath.Equals(h, StringComparison.CurrentCultureIgnoreCase));
            }

            return exactMatch;
        }

        /// <summary>
        /// Existence is inferred from whether GetProcessById throws; it tests the PID only, not
        /// which executable owns it.
        /// </summary>
        private bool IsProcessAlive(int processId)
        {
            var alive = false;
            try
            {
                Process.GetProcessById(processId);
                alive = true;
            }
            catch (Exception)
            {
                ;
            }

            return alive;
        }

        private void OnLocalGameListXmlUpdatedEvent(object sender, GameSignatureListEventArgs args)
        {
            this.RemoveGamesFromBlacklist(args.GameSignatures);
        }

        private void OnUserGameListXmlUpdatedEvent(object sender, GameSignatureListWithUserIdEventArgs args)
        {
            this.RemoveGamesFromBlacklist(args.GameSignatures);
        }

        /// <summary>
        /// Swaps the monitor under the write lock. Start and stop handlers move only while
        /// initialized, so an uninitialized manager keeps just the swap subscription; the new
        /// monitor is not started here.
        /// </summary>
        private void ProcessMonitorOnProcessMonitorChangedEvent(object sender, ProcessMonitorChangedEventArgs args)
        {
            this.myLock.EnterWriteLock();
            if (this.isInitialized)
            {
                this.processMonitor.ProcessStartedEvent -= this.ProcessMonitorOnProcessStartedEvent;
                this.processMonitor.ProcessStoppedEvent -= this.ProcessMonitorOnProcessStoppedEvent;
                this.processMonitor.ProcessMonitorChangedEvent -= this.ProcessMonitorOnProcessMonitorChangedEvent;

                this.processMonitor = args.NewProcessMonitor;
                this.processMonitor.ProcessMonitorChangedEvent +=
                this.ProcessMonitorOnProcessMonitorChangedEvent;
                this.processMonitor.ProcessStartedEvent += this.ProcessMonitorOnProcessStartedEvent;
                this.processMonitor.ProcessStoppedEvent += this.ProcessMonitorOnProcessStoppedEvent;
            }
            else
            {
                this.processMonitor.ProcessMonitorChangedEvent -= this.ProcessMonitorOnProcessMonitorChangedEvent;
                this.processMonitor = args.NewProcessMonitor;
                this.processMonitor.ProcessMonitorChangedEvent +=
                this.ProcessMonitorOnProcessMonitorChangedEvent;
            }

            this.myLock.ExitWriteLock();
        }

        /// <summary>
        /// Loads blacklist.xml from the resources folder into a case-insensitive set; a null result
        /// or any error leaves an empty set built with the default comparer, so later lookups never
        /// hit a null set.
        /// </summary>
        private void ReadBlackList()
        {
            try
            {
                var blacklistXmlPath = Path.Combine(
                GMSUtil.GetExecutingAssemblyResources(),
                "blacklist.xml");
                var fromXml = this.xmlSerializer.DeserializePath<HashSet<string>>(blacklistXmlPath, false);
                if (fromXml != null)
                {
                    lock (this.blacklistLock)
                    {
                        this.blackListedExes = new HashSet<string>(fromXml, StringComparer.CurrentCultureIgnoreCase);
                    }
                }
                else
                {
                    lock (this.blacklistLock)
                    {
                        this.blackListedExes = new HashSet<string>();
                    }
                }
            }
            catch (Exception e)
            {
                lock (this.blacklistLock)
                {
                    this.blackListedExes = new HashSet<string>();
                }

                this.logger?.Error("Error reading blacklist file: " + e.Message, e);
            }
        }

        /// <summary>
        /// Drops every possible file name of the given games from the blacklist; a null list
        /// changes nothing. The extractor's ignore list is reset only when something was actually
        /// removed.
        /// </summary>
        private void RemoveGamesFromBlacklist(List<GameSignature> gamesList)
        {
            var resetIgnoreList = false;

            lock (this.blacklistLock)
            {
                if (gamesList != null)
                {
                    foreach (var signature in gamesList)
                    {
                        foreach (var f in this.gameSignatureHelper.GetAllPossibleFilenames(signature))
                        {
                            if (this.blackListedExes.Contains(f))
                            {
                                _ = this.blackListedExes.Remove(f);
                                resetIgnoreList = true;
                            }
                        }
                    }
                }
            }

            if (resetIgnoreList)
            {
                this.processExtractor.ResetIgnoredProcessNames();
            }
        }

        /// <summary>
        /// True only for a blacklisted file name that is not also an MGL cache key, in which case
        /// the extractor is told to skip extra processing for the initial process name. Any
        /// exception counts as not ignored, so the process is still handled.
        /// </summary>
        private bool IsIgnoredProcess(string filePath, ProcessInfoEventArgs args)
        {
            try
            {
                var fileName = Path.GetFileName(filePath);
                this.filenameCacheLock.EnterReadLock();
                bool shouldBeIgnored = false;
                lock (this.blacklistLock)
                {
                    shouldBeIgnored = this.blackListedExes.Contains(fileName);
                }

                if (string.IsNullOrEmpty(fileName)==false && shouldBeIgnored)
                {
                    if (this.filenameCache.ContainsKey(fileName)==false)
                    {
                        if (string.IsNullOrEmpty(args.ProcessInfo.InitialProcessName)==false)
                        {
                            this.processExtractor.IgnoreExtraProcessingProcessWithName(
                                args.ProcessInfo.InitialProcessName);
                        }

                        return true;

                    }
                }
            }
            catch (Exception ex)
            {
                this.logger?.Error("Error ProcessMonitorOnProcessStartedEvent: " + ex.Message, ex);
            }
            finally
            {
                if (this.filenameCacheLock.IsReadLockHeld)
                {
                    this.filenameCacheLock.ExitReadLock();
                }
            }
            return false;
        }

        /// <summary>
        /// Routes diagnostic messages to Debug and does nothing when no logger was injected.
        /// </summary>
        [SkipAutomatedLog]
        [DoNotObfuscate]
        protected virtual void LogMessage(string message)
        {
            if (this.logger != null)
            {
                this.logger.Debug(message);
            }
        }

        #endregion uses
    }
}
