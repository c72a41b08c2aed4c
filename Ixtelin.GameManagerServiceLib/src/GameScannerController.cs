/*
 * Runs a game scan by finding strategy classes through reflection, running them in priority groups
 * and merging what they report into the local game list and game settings. The constructor
 * resolves each strategy type from the Unity container once and groups it by priority, so the same
 * instances serve every scan. StartScan checks the master game list, puts the scanner into its
 * scanning state and runs OnStartScan on a background task. OnStartScan runs the groups from the
 * highest key down, removes duplicate games, runs the queued icon tasks, saves lists and settings,
 * and sets the scanner back to stopped. StopScan sets a flag guarded by a reader-writer lock and
 * cancels the token sources of the running group. SetGameScanner must be called first; until then
 * the start and stop calls return GS_NOT_CONFIGURED.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using GameScannerCommon;
    using static GameScannerCommon.Common;
    using log4net;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Unity;

    /// <summary>
    /// The controller used to start and stop a scan
    /// </summary>
    public class GameScannerController : IGameScannerController
    {
        private readonly IGameScannerStateFactory gameScannerStateFactory;
        private readonly IGameScannerStrategyDependencies gameScannerStrategyDependencies;
        private readonly ISpecialGuidMappingsFactory specialGuidMappingsFactory;
        private readonly IUnityContainer unityContainer;
        /// <summary>
        /// One source per strategy task launched in the current priority group. It is guarded by
        /// locking the list itself, cleared at the start and end of each run, and cancelled by
        /// StopScan.
        /// </summary>
        private List<CancellationTokenSource> cancellationTokens;
        private IGameListAndSettingsManager gameListAndSettingsManager;
        private IGameScanner gameScanner;
        /// <summary>
        /// Reset before the strategies run and set to true by the game-found handler.
        /// </summary>
        private bool gameSettingsChanged;
        /// <summary>
        /// Applies to each priority group separately, not to the whole scan: with three groups the
        /// strategy phase can wait up to thirty minutes. Tasks still running when it expires are
        /// not cancelled; the loop just moves on.
        /// </summary>
        private TimeSpan scanTimout = TimeSpan.FromMinutes(10);
        // Single task of running each strategy
        private List<Task> runningStrategies;
        /// <summary>
        /// Written under the write lock by StartScan (false) and StopScan (true), and read under
        /// the read lock before each group is launched and before each icon task.
        /// </summary>
        private bool stopScanFlag;

        /// <summary>
        /// Guards stopScanFlag between the caller's thread and the background scan task.
        /// </summary>
        private readonly ReaderWriterLockSlim stopScanLock;

        /// <summary>
        /// The game scanning Strategies. The key is the execution priority.
        /// </summary>
        private Dictionary<ScanPriority, List<IGameScannerStrategy>> strategies;

        /// <summary>
        /// Set when OnStartScan begins and used by SendToGoogleAnalytics to measure how long the
        /// scan took.
        /// </summary>
        private DateTimeOffset dtOffsetScanStart;

        /// <summary>
        /// Stores the dependencies and builds the priority-to-strategies map, so a strategy whose
        /// construction fails is missing from every later scan.
        /// </summary>
        public GameScannerController(IGameListAndSettingsManager gameListAndSettingsManager,
                                     IGameScannerStateFactory gameScannerStateFactory,
                                     IGameScannerStrategyDependencies gameScannerStrategyDependencies,
                                     ILog logger,
                                     IUnityContainer unityContainer,
                                     ISpecialGuidMappingsFactory specialGuidMappingsFactory)
        {
            this.gameListAndSettingsManager = gameListAndSettingsManager;
            this.gameScannerStateFactory = gameScannerStateFactory;
            this.gameScannerStrategyDependencies = gameScannerStrategyDependencies;
            this.unityContainer = unityContainer;
            this.specialGuidMappingsFactory = specialGuidMappingsFactory;
            this.cancellationTokens = new List<CancellationTokenSource>();
            this.stopScanLock = new ReaderWriterLockSlim();

            // Get all game scanning strategies
            Type strategyInterface = typeof(IGameScannerStrategy);
            // Only the loaded assembly whose manifest module is GameManagerServiceLib.dll is
            // searched. First throws when no loaded assembly matches, and construction then fails.
            Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            List<Type> strategyAssemblies = new List<Type>();
            Assembly managerLibAssembly = loadedAssemblies.First((p) => p.ManifestModule.Name == "GameManagerServiceLib.dll");
            if (managerLibAssembly != null)
            {
                List<Type> strategies;

                try
                {
                    // Keeps concrete classes that implement IGameScannerStrategy, so abstract
                    // bases and derived interfaces are left out.
                    strategies = managerLibAssembly.GetTypes()
                                               .Where(t => (strategyInterface.IsAssignableFrom(t)) && !t.IsAbstract && !t.IsInterface)
                                               .ToList();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // GetTypes throws when some types cannot load, and the exception's Types array
                    // then holds the loadable types plus null entries. IsAssignableFrom returns
                    // false for null, so the filter drops those entries and the strategies that
                    // did load are still found.
                    strategies = ex.Types.Where(t => (strategyInterface.IsAssignableFrom(t)) && !t.IsAbstract && !t.IsInterface)
                                         .ToList();
                }

                strategyAssemblies.AddRange(strategies);
            }

            this.strategies = new Dictionary<ScanPriority, List<IGameScannerStrategy>>();
            foreach (var type in strategyAssemblies)
            {
                try
                {
                    //check if the type uses ExcludeGameScanningStrategy attribute
                    if (type.GetCustomAttributes(typeof(ExcludeGameScanningStrategyAttribute), true).Length > 0)
                    {
                        continue;
                    }

                    object[] priorityAttributes = type.GetCustomAttributes(typeof(GameScanStrategyPriorityAttribute), true);
                    // Strategies without a priority attribute are placed in the Lowest group.
                    ScanPriority scanPriority = ScanPriority.Lowest;
                    if (priorityAttributes.Length > 0)
                    {
                        GameScanStrategyPriorityAttribute priorityAttribute = priorityAttributes[0] as GameScanStrategyPriorityAttribute;
                        if (priorityAttribute != null)
                        {
                            scanPriority = priorityAttribute.Priority;
                        }
                    }

                    // The container builds the instance and injects its constructor dependencies.
                    // If this throws, the catch below only logs the failure, so one broken
                    // strategy does not stop the others from loading.
                    IGameScannerStrategy strategyInstance = this.unityContainer.Resolve(type) as IGameScannerStrategy;

                    if (strategyInstance != null)
                    {
                        List<IGameScannerStrategy> strategyList;
                        // The list for a priority is created the first time a strategy with that
                        // priority appears.
                        if (!this.strategies.TryGetValue(scanPriority, out strategyList))
                        {
                            strategyList = new List<IGameScannerStrategy>();
                            this.strategies.Add(scanPriority, strategyList);
                        }

                        strategyList.Add(strategyInstance);
                    }
                    else
                    {
                        // Both log calls use ?., so with a null logger these failures are not
                        // recorded anywhere.
                        logger?.Error(string.Format("Type {0} failed to instantiate", type));
                    }
                }
                catch (Exception ex)
                {
                    logger?.Error(string.Format("Type {0} failed to instantiate: {1}", type, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// The scanner receives all log messages, notifications and state changes from this
        /// controller, so it must be set before any scan starts.
        /// </summary>
        public void SetGameScanner(IGameScanner scanner)
        {
            this.gameScanner = scanner;
        }

        public GameScannerErrorCode StartScan(string userId)
        {
            if (this.gameScanner == null)
            {
                return GameScannerErrorCode.GS_NOT_CONFIGURED;
            }

            // Runs every strategy found in the constructor.
            return this.StartScan(userId, this.strategies);
        }

        /// <summary>
        /// Accepts a strategy map so a caller can run a subset. GS_SUCCESS means only that the
        /// background task was queued; the scan's outcome arrives later through NotifyScanFinished.
        /// </summary>
        public GameScannerErrorCode StartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies)
        {
            this.gameScanner?.LogMessage("StartScan called");
            if (this.gameScanner == null)
            {
                return GameScannerErrorCode.GS_NOT_CONFIGURED;
            }

            //Get the Local and User Game lists
            List<GameSignature> lglList = this.gameListAndSettingsManager.GetLocalGameList(userId) ?? new List<GameSignature>();

            List<GameSignature> uglList = this.gameListAndSettingsManager.GetUserGameList(userId, true) ?? new List<GameSignature>();

            //make sure there is a master list first, otherwise quit
            if (this.gameListAndSettingsManager.MasterGameListDictionary == null)
            {
                this.gameScanner.LogMessage("StartScan GS_MASTER_LIST_NOT_FOUND");

                this.gameScanner.NotifyScanFinished(lglList, false);
                this.gameScanner.SetState(this.gameScannerStateFactory.CreateStoppedState(this));
                return GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
            }

            //if the master list is empty, quit
            if (this.gameListAndSettingsManager.MasterGameListDictionary.Values.Count == 0)
            {
                this.gameScanner.LogMessage("StartScan GS_MASTER_LIST_EMPTY");

                this.gameScanner.NotifyScanFinished(lglList, false);
                this.gameScanner.SetState(this.gameScannerStateFactory.CreateStoppedState(this));
                return GameScannerErrorCode.GS_MASTER_LIST_EMPTY;
            }

            // Start the scanning thread
            var startScanAction = new Action<string, Dictionary<ScanPriority, List<IGameScannerStrategy>>,  List<GameSignature>, List<GameSignature>>(this.OnStartScan);
            this.gameScanner.LogMessage("Pausing game process manager");

            this.gameScanner.LogMessage("Starting scanning thread");
            // The scanner is switched to scanning before the background work is queued, so its
            // state is correct from the moment this method returns.
            this.gameScanner.SetState(this.gameScannerStateFactory.CreateScanningState(this));
            // Clears a stop request left over from an earlier StopScan so that the new run can
            // launch its groups; a StopScan arriving after this point stops the new run.
            this.stopScanLock.EnterWriteLock();
            this.stopScanFlag = false;
            this.stopScanLock.ExitWriteLock();
            // The scan runs on a thread-pool task, so StartScan returns at once.
            Task.Run(() =>
            {
                try
                {
                    startScanAction(userId, scanningStrategies, uglList,lglList);
                }
                catch (Exception ex)
                {
                    // An exception that escapes OnStartScan is logged with its full chain of inner
                    // exceptions. The scanner is then stopped and told the scan failed, using a
                    // freshly read local list.
                    this.gameScanner.LogErrorMessage($"Error scanning: {ex.Message}");
                    this.gameScanner.LogErrorMessage(ex.StackTrace);
                    Exception innerEx = ex.InnerException;
                    while (innerEx != null)
                    {
                        this.gameScanner.LogErrorMessage($"Error scanning inner exception: {innerEx.Message}");
                        this.gameScanner.LogErrorMessage(innerEx.StackTrace);
                        innerEx = innerEx.InnerException;
                    }

                    this.gameScanner.SetState(this.gameScannerStateFactory.CreateStoppedState(this));
                    List<GameSignature> localGameList = this.gameListAndSettingsManager.GetLocalGameList(userId) ?? new List<GameSignature>();
                    this.gameScanner.NotifyScanFinished(localGameList, false);
                }
                finally
                {
                    // The finally block unpauses the game process manager whether the scan
                    // completed or threw.
                    this.gameScanner.LogMessage("Unpausing game process manager");
                    this.gameScannerStrategyDependencies.GameProcessManager.Unpause();
                }
            });

            this.gameScanner.LogMessage("Returning StartScan status to caller");
            return GameScannerErrorCode.GS_SUCCESS;
        }

        /// <summary>
        ///     Stop the scanning thread
        /// </summary>
        /// <returns> The <see cref="GameScannerErrorCode" />. </returns>
        public GameScannerErrorCode StopScan()
        {
            if (this.gameScanner == null)
            {
                return GameScannerErrorCode.GS_NOT_CONFIGURED;
            }

            GameScannerErrorCode retCode = GameScannerErrorCode.GS_SUCCESS;
            // The flag keeps OnStartScan from launching further priority groups and ends its icon
            // loop early.
            this.stopScanLock.EnterWriteLock();
            this.stopScanFlag = true;
            this.stopScanLock.ExitWriteLock();
            // StopScan sets the flag before taking this lock, and OnStartScan checks the flag
            // inside the same lock. A group that is being launched therefore either finishes
            // adding its sources before they are cancelled here, or sees the flag and launches
            // nothing.
            lock (this.cancellationTokens)
            {
                if (this.cancellationTokens != null)
                {
                    foreach (var cancellationToken in this.cancellationTokens)
                    {
                        try
                        {
                            // Cancel runs the callbacks registered on the token, here each
                            // strategy's StopScan. An exception from them is logged and makes the
                            // result GS_FAILED, and the remaining sources are still cancelled.
                            cancellationToken.Cancel();
                        }
                        catch (Exception ex)
                        {
                            this.gameScanner.LogErrorMessage(string.Format("Error stopping scan {0}", ex.Message));
                            retCode = GameScannerErrorCode.GS_FAILED;
                        }
                    }
                }
            }

            //Get the Local and User Game lists
            List<GameSignature> localGameList = this.gameListAndSettingsManager.GetLocalGameList(null) ?? new List<GameSignature>();

            this.gameScanner.NotifyScanFinished(localGameList, false);

            return retCode;
        }

        /// <summary>
        ///     Handle the Game Found event of a strategy
        /// </summary>
        /// <param name="sender"> The sender of the event. </param>
        /// <param name="e"> The <see cref="GameSignatureEventArgs" /> instance containing the event data. </param>
        private void GameScannerStrategyOnGameFoundEvent(object sender, GameSignatureEventArgs e)
        {
            // Strategies in one group call this handler concurrently, and each call adds the game
            // to the manager's current scanning list before forwarding it to the scanner.
            this.gameListAndSettingsManager.CurrentScanningGamesListAdd(e.GameSignature);
            this.gameSettingsChanged = true;
            this.gameScanner.NotifyGameFound(e.GameSignature);

        }

        /// <summary>
        ///     The handler of the start scan action.
        /// </summary>
        /// <param name="userId">The userId</param>
        /// <param name="scanningStrategies">The game signature scanning Strategies.</param>
        /// <param name="uglList">The user game list</param>
        /// <param name="lglList">The local game list</param>
        private void OnStartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies, List<GameSignature>uglList, List<GameSignature>lglList)
        {
            // Runs on the background task from StartScan; after a normal finish it leaves the
            // scanner in its stopped state.
            this.gameScannerStrategyDependencies.Log?.Debug("Starting real scan");
            this.gameScanner.NotifyScanStarted();
            this.dtOffsetScanStart = DateTimeOffset.Now;

            // Starts the list that the game-found handler fills; it is cleared again at the end of
            // the scan.
            this.gameListAndSettingsManager.CurrentScanningGamesListInitialize();

            //converting this back into a dictionary
            Dictionary<Guid,GameSignature> uglDictionary = null;
            if (uglList == null)
            {
                uglDictionary = new Dictionary<Guid,GameSignature>();
            }
            else
            {
                // This groups the games by their EntryGuid and and keep one of the games/signatures for each of the "EntryGuid" groups (basically removes games with duplicate entryguids)
                // Otherwise the conversion to dictionary would throws an exception
                var uglListNoDupes = uglList.GroupBy(g => g.EntryGUID).ToList();
                // For example, a UGL of A(g1), B(g1), C(g2) yields {g1: A, g2: C}, because the
                // first entry in list order wins, and a warning is logged.
                if (uglListNoDupes.Any(g => g.Count() > 1))
                {
                    this.gameScannerStrategyDependencies.Log?.Warn("There are duplicate Entry Guids in the UGL");
                }

                uglDictionary = uglListNoDupes.ToDictionary(g => g.Key, g => g.First());
            }

            Dictionary<Guid, GameSignature> lglDictionary = null;
            if (lglList == null)
            {
                lglDictionary = new Dictionary<Guid, GameSignature>();
            }
            else
            {
                // Same reduction for the LGL: one signature per EntryGUID, the first one kept,
                // with a warning when duplicates exist.
                var lglListNoDupes = lglList.GroupBy(g => g.EntryGUID).ToList();
                if (lglListNoDupes.Any(g => g.Count() > 1))
                {
                    this.gameScannerStrategyDependencies.Log?.Warn("There are duplicate Entry Guids in the LGL");
                }

                lglDictionary = lglListNoDupes.ToDictionary(g => g.Key, g => g.First());
            }

            Dictionary<string, List<GuidAndGameTitle>> steamIdNameToGameIdMap;
            try
            {
                // guids.dat under SteamCmd/gmsappcache in the application base directory maps a
                // string key to GUID-and-title entries. A missing or unreadable file gives an
                // empty map and a logged error, and the scan continues without it.
                string GuidsCacheJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SteamCmd", "gmsappcache", "guids.dat");
                if (File.Exists(GuidsCacheJson))
                {
                    steamIdNameToGameIdMap = this.gameScannerStrategyDependencies.Serializers.JsonSerializer.DeserializePath<Dictionary<string, List<GuidAndGameTitle>>>(GuidsCacheJson);
                }
                else
                {
                    steamIdNameToGameIdMap = new Dictionary<string, List<GuidAndGameTitle>>();
                    this.gameScannerStrategyDependencies.Log?.Error("GUIDs cache does not exist: " + GuidsCacheJson);
                }
            }
            catch (Exception e)
            {
                steamIdNameToGameIdMap = new Dictionary<string, List<GuidAndGameTitle>>();
                this.gameScannerStrategyDependencies.Log?.Error("Error reading GUIDs cache: " + e.Message, e);
            }

            Dictionary<string, Guid> launchExeToSteamIdMap;
            try
            {
                // names.dat in the same folder maps launch exe names to a Guid, with the same
                // fallback to an empty map on a missing or unreadable file.
                string namesCacheJson = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SteamCmd", "gmsappcache", "names.dat");
                if (File.Exists(namesCacheJson))
                {
                    launchExeToSteamIdMap = this.gameScannerStrategyDependencies.Serializers.JsonSerializer.DeserializePath<Dictionary<string, Guid>>(namesCacheJson);
                }
                else
                {
                    launchExeToSteamIdMap = new Dictionary<string, Guid>();
                    this.gameScannerStrategyDependencies.Log?.Error("GUIDs cache does not exist: " + namesCacheJson);
                }
            }
            catch (Exception e)
            {
                launchExeToSteamIdMap = new Dictionary<string, Guid>();
                this.gameScannerStrategyDependencies.Log?.Error("Error reading GUIDs cache: " + e.Message, e);
            }

            // All strategies share this dictionary through gameScanListData. It is concurrent
            // because the strategies in a group write to it in parallel, and it is keyed by
            // EntryGUID.
            var foundGamesDictionary = new ConcurrentDictionary<Guid, GameSignature>();

            // Keys are pairs of strings compared case-insensitively, so two pairs that differ only
            // in letter case count as the same duplicate.
            var duplicatesDictionary = new ConcurrentDictionary<Tuple<string, string>, GameSignature>(new CaseInsensitiveTupleEqualityComparer());

            //Generate the special guid mappings
            var specialGuidMappings =
                this.specialGuidMappingsFactory.Create(uglDictionary,
                    lglDictionary,
                    this.gameListAndSettingsManager.MasterGameListDictionary);

            // Strategies enqueue unstarted icon tasks here, and they are started one at a time
            // only after duplicates have been removed.
            var iconExtractionTasks = new ConcurrentQueue<Task<GameSignature>>();

            // The settings cache is loaded before the strategies run; duplicate removal edits it,
            // and it is saved at the end.
            this.gameListAndSettingsManager.LoadGameSettingsCache(userId);

            // Clear the cancellation token
            lock (this.cancellationTokens)
            {
                // Drops the token sources left from any previous run.
                this.cancellationTokens.Clear();
            }

            this.gameSettingsChanged = false;

            IGameScanListData gameScanListData =
                new GameScanListData(lglDictionary, uglDictionary, foundGamesDictionary, duplicatesDictionary, specialGuidMappings, steamIdNameToGameIdMap, launchExeToSteamIdMap);
            // Groups run one after another from the highest key down, while the strategies inside
            // a group run in parallel.
            foreach (var scanningStrategy in scanningStrategies.OrderByDescending(s => s.Key))
            {
                this.gameScannerStrategyDependencies.Log?.Debug($"Running strategies with priority: {scanningStrategy.Key}");
                // A new list for each group, so the wait below covers only this group's tasks.
                this.runningStrategies = new List<Task>();
                lock (this.cancellationTokens)
                {
                    // The flag is read inside the token lock so it cannot change unseen between
                    // this check and the tasks being added. After a stop, each remaining group
                    // launches nothing and its empty wait returns at once.
                    this.stopScanLock.EnterReadLock();
                    bool stopScanFlag = this.stopScanFlag;
                    this.stopScanLock.ExitReadLock();
                    if (!stopScanFlag)
                    {
                        foreach (var strategy in scanningStrategy.Value)
                        {
                            // The handler is subscribed before the task starts so that no reported
                            // game is missed, and it is removed again after the wait.
                            strategy.GameFoundEvent += this.GameScannerStrategyOnGameFoundEvent;
                            var cts = new CancellationTokenSource();
                            // The token passed to Task.Run only keeps the task from starting if it
                            // is cancelled first. Once the task is running, cancellation reaches
                            // the strategy through the StopScan callback registered below.
                            Task task = Task.Run(async () =>
                            {
                                await strategy.ScanAsync(gameListAndSettingsManager,
                                    gameScanListData,
                                    iconExtractionTasks,
                                    userId);
                            }, cts.Token);
                            // If the token is already cancelled, Register runs StopScan
                            // immediately.
                            cts.Token.Register(strategy.StopScan);
                            this.runningStrategies.Add(task);
                            this.cancellationTokens.Add(cts);
                        }
                    }
                }

                try
                {

                    this.gameScannerStrategyDependencies.Log?.Debug($"Waiting for strategies with complete: {scanningStrategy.Key}");
                    // When time runs out, WaitAll returns without throwing and the tasks keep
                    // running. Faulted strategies surface as an AggregateException, which is
                    // logged, and the scan carries on.
                    Task.WaitAll(this.runningStrategies.ToArray(), this.scanTimout);
                }
                catch (AggregateException ae)
                {
                    foreach (var ie in ae.Flatten().InnerExceptions)
                    {
                        this.gameScannerStrategyDependencies.Log?.Error($"Exception in scanning strategy: {ie.Message}", ie);
                    }
                }

                foreach (var strategy in scanningStrategy.Value)
                {
                    // After this, games that a strategy still running past the timeout reports no
                    // longer reach the handler.
                    strategy.GameFoundEvent -= this.GameScannerStrategyOnGameFoundEvent;
                }
            }

            // Found games whose EntryGUID is in InternalGameSignatures move to lgl, and the rest
            // stay. For example, found g1 and g2 with g2 internal give foundGamesList [g1] and lgl
            // [g2].
            List<GameSignature> foundGamesList = foundGamesDictionary.Values.ToList();
            List<GameSignature> lgl = new List<GameSignature>();

            foreach (var val in foundGamesDictionary.Values)
            {
                if (gameListAndSettingsManager.InternalGameSignatures.ContainsKey(val.EntryGUID))
                {
                    foundGamesList.Remove(val);
                    lgl.Add(val);
                }
            }

            // The duplicate removal below changes this same list object in place, and the edited
            // list is what NotifyScanFinished and SendToGoogleAnalytics receive.
            this.gameListAndSettingsManager.SetLocalGameList(foundGamesList, userId);
            this.runningStrategies = null;
            try
            {
                this.gameScannerStrategyDependencies.Log?.Debug("Removing post scan duplicates");
                // A failure during duplicate removal is only logged, and the scan still saves and
                // finishes.
                this.RemovePostScanDuplicates(specialGuidMappings,foundGamesList, uglDictionary, userId);
            }
            catch (Exception e)
            {
                this.gameScannerStrategyDependencies.Log?.Error("Exception removing post scan duplicates: " + e.Message, e);
            }

            // Icon tasks run strictly one after another. When the stop flag is set, the loop
            // breaks and the remaining tasks are never started.
            foreach (var iet in iconExtractionTasks)
            {
                try
                {
                    // The read lock is released on both paths before the break and before the icon
                    // work, so it is never held while a task runs.
                    stopScanLock.EnterReadLock();
                    if (stopScanFlag)
                    {
                        stopScanLock.ExitReadLock();
                        break;
                    }
                    stopScanLock.ExitReadLock();
                    this.gameScannerStrategyDependencies.Log?.Debug("Getting icon");
                    // Start throws for a task that was already started; the catch logs it and
                    // moves on to the next task.
                    iet.Start();
                    iet.Wait();
                    var iconExtractorResult = iet.Result;
                    this.gameScannerStrategyDependencies.Log?.Debug("Done getting icon");
                    // Only a non-empty DisplayIconPath is sent to the scanner, as an update of
                    // that one property.
                    if (!string.IsNullOrEmpty(iconExtractorResult.DisplayIconPath))
                    {
                        // Notify
                        gameScanner.NotifyGameSignatureUpdated(iconExtractorResult, "DisplayIconPath");
                    }
                }
                catch (Exception e)
                {
                    this.gameScannerStrategyDependencies.Log?.Error("Error starting icon extraction tasks in GameScannerController", e);
                }
            }

            this.gameScannerStrategyDependencies.Log?.Debug("Saving LGL and GSL");
            // Colors are fixed from the found games and then the settings cache is saved, which
            // includes the settings removals made by duplicate removal.
            this.gameListAndSettingsManager.FixGameSettingsCacheColors(userId, foundGamesDictionary);
            this.gameListAndSettingsManager.SaveGameSettingsCache(userId);
            this.gameListAndSettingsManager.SaveLocalGameList(userId, lgl);
            // Success is the inverse of the stop flag, so a stopped run is reported as
            // unsuccessful.
            this.gameScanner.NotifyScanFinished(foundGamesList, !this.stopScanFlag);

            //Google analytics
            this.SendToGoogleAnalytics(foundGamesList);

            lock (this.cancellationTokens)
            {
                // Clearing the sources means a later StopScan has no sources left to cancel.
                this.cancellationTokens.Clear();
            }

            // Each strategy's stop flag is reset, including strategies in groups that never
            // launched, so the shared instances can scan again.
            foreach (var scanningStrategy in scanningStrategies)
            {
                foreach (IGameScannerStrategy strategy in scanningStrategy.Value)
                {
                    strategy.ResetStopScanFlag();
                }
            }


            this.gameScanner.SetState(this.gameScannerStateFactory.CreateStoppedState(this));

            //time to clean up.
            steamIdNameToGameIdMap?.Clear();
            steamIdNameToGameIdMap = null;
            launchExeToSteamIdMap?.Clear();
            launchExeToSteamIdMap = null;
            // Each special mapping's inner dictionary is emptied before the outer dictionary is
            // cleared.
            foreach (var s in specialGuidMappings.Keys.ToList())
            {
                specialGuidMappings[s]?.Clear();
                specialGuidMappings[s] = null;
            }
            specialGuidMappings?.Clear();
            specialGuidMappings = null;


                this.gameScannerStrategyDependencies.Log?.Debug("Re-caching App Info");
            //recache the Steam App Info cache in the gameListAndSettingsManager using the final scanned list
            this.gameListAndSettingsManager.CacheSteamAppInfo();

            //time to clean up.
            this.gameListAndSettingsManager.CurrentScanningGamesListClear();
            // The SteamCmd processor cache is cleared only after the app info has been recached
            // from it.
            this.gameScannerStrategyDependencies.SteamCmdProcessor.ClearCache();

            this.gameScannerStrategyDependencies.Log?.Debug("Scanning finished");
        }

        /// <summary>
        ///     Removes duplicate game settings that correspond to a game signature.
        /// </summary>
        /// <param name="keep">The gamesignature that is being kept (settings for the gamesignature will not be removed). Can be NULL</param>
        /// <param name="remove">All game settings that correspond to the removed gamesignature will be removed.</param>
        /// <param name="userId">The userId</param>
        private void RemoveDuplicateGameSettings(string userId, GameSignature keep, GameSignature remove)
        {
            //check for dupes of the keep entry guid
            if (keep != null)
            {
                GameInfo keepInfo = new GameInfo(keep);
                // For the kept signature, a missing settings entry is created and extra entries
                // are trimmed, leaving exactly one entry for its EntryGUID. For example, settings
                // [s0, s1, s2] keep s0 and remove s1 and s2.
                var gsFromKeep = this.gameListAndSettingsManager.GetGameSettingsFromCache(keepInfo, userId, gs => gs.INFO_EntryGUID == keep.EntryGUID);
                if (gsFromKeep == null || gsFromKeep.Count == 0)
                {
                    //we shouldn't get this far. If the signature exists, then there must be settings
                    //but, just in case this did somehow happen, a basic set of setttings will be made
                    //and so that the game won't be completely lost.
                    GameSettings gameSettingsForNewGSKeep = new GameSettings(keep);
                    this.gameListAndSettingsManager.SetGameSettingsCache(gameSettingsForNewGSKeep, userId);
                    gameScanner.LogMessage($"Duplicate GameSettings, but the one too keep doesn't exist: {gameSettingsForNewGSKeep.INFO_EntryGUID} - {gameSettingsForNewGSKeep.INFO_DisplayName} - {gameSettingsForNewGSKeep.INFO_GameID} - {gameSettingsForNewGSKeep.INFO_SteamId} - {gameSettingsForNewGSKeep.INFO_LaunchExe}");
                }
                //if multiple game settings exist, then remove all but one.
                //this can happen if multiple game setting were saved and then the EntryGuid is updated
                //so you end up with 2 or more settings pointing to the same EntryGuid
                else if (gsFromKeep.Count > 1)
                {
                    for (int i = 1; i < gsFromKeep.Count; i++)
                    {
                        // The loop index is copied so that each lambda captures its own value
                        // instead of the shared loop variable.
                        int idx = i;
                        this.gameListAndSettingsManager.RemoveGameSettingsFromCache(keepInfo, userId, gs => gs == gsFromKeep[idx]);
                        gameScanner.LogMessage($"Removing duplicate GameSettings: {gsFromKeep[i].INFO_EntryGUID} - {gsFromKeep[i].INFO_DisplayName} - {gsFromKeep[i].INFO_GameID} - {gsFromKeep[i].INFO_SteamId} - {gsFromKeep[i].INFO_LaunchExe}");
                    }
                }
            }

            //check for dupes of the remove entry guid
            if (keep == null || remove.EntryGUID != keep.EntryGUID)
            {
                GameInfo removeInfo = new GameInfo(remove);
                foreach (var settings in this.gameListAndSettingsManager.GetGameSettingsFromCache(removeInfo, userId, gs => gs.INFO_EntryGUID == remove.EntryGUID))
                {
                    this.gameListAndSettingsManager.RemoveGameSettingsFromCache(removeInfo, userId, gs => gs == settings);
                    gameScanner.LogMessage($"Removing duplicate GameSettings: {settings.INFO_EntryGUID} - {settings.INFO_DisplayName} - {settings.INFO_GameID} - {settings.INFO_SteamId} - {settings.INFO_LaunchExe}");
                }
            }
        }

        /// <summary>
        /// Finds duplicate games (games which use the same executable). One game will be kept and the rest will be removed.
        /// </summary>
        /// <param name="specialGuidMappings">The special guid mappings</param>
        /// <param name="foundGamesList">A game list which has duplicates removed</param>
        /// <param name="userGameList">The user game list</param>
        /// <param name="userId">The userId</param>
        private void RemovePostScanDuplicates(Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings,
            List<GameSignature> foundGamesList,
            Dictionary<Guid, GameSignature> userGameList,
            string userId)
        {
            //Remove duplicate games. Some games are duplicated if they're in both the registry and the uninstall registry keys.
            //One of the problems with having the same game multiple times is that any non-exe settings modifications
            //in the game properties dialog window would get lost because they were applied to one of the 2 duplicate games.
            //Group by lowercase exe, select all groups which have more than one item in them

            var exeMappings = specialGuidMappings[GameScanGuidMapping.LaunchExe];

            // Phase one deals with groups of games that have the same launch exe, compared in
            // lowercase, and that contain a manually added game.
            var foundGamesListWithExes = foundGamesList.Where(gs => !string.IsNullOrEmpty(gs.LaunchExe)).ToList();
            foreach (var grp in foundGamesListWithExes.GroupBy(gs => gs.LaunchExe.ToLower()).Where(grp => grp.Count() > 1).ToList())
            {


                // Only groups with exactly one manual game node are handled here. Groups with none
                // are left to phase two, and groups with several manual nodes stay untouched.
                if (grp.Count(g => g.SourceEx == GameSignature.GameSourceEx.MANUAL_GAME_NODE) != 1)
                {
                    continue;
                }

                // The sort is descending on bools, so master-list members come first, then games
                // whose exact-case LaunchExe is a key in the LaunchExe mapping. The sort is
                // stable, so ties keep their list order. For example, [A manual not in master, B
                // in master] keeps B.
                var keptSignature = grp.OrderByDescending(g => this.gameListAndSettingsManager.MasterGameListDictionary.ContainsKey(g.EntryGUID)).ThenByDescending(g => exeMappings.ContainsKey(g.LaunchExe))
                                        .ToList();
                var gameToKeep = keptSignature[0];

                keptSignature.Remove(gameToKeep);

                var registryKey = string.Empty;
                var registryPathKeyName = string.Empty;
                var gotRegistryInfo = false;

                // When the kept game is not the manual one, it takes over the manual entry's
                // source, non-empty icon and registry details, so the values from the manual entry
                // survive.
                if (gameToKeep.SourceEx != GameSignature.GameSourceEx.MANUAL_GAME_NODE)
                {
                    var goodSignature = keptSignature.FirstOrDefault(g => g.SourceEx == GameSignature.GameSourceEx.MANUAL_GAME_NODE);
                    if (goodSignature != null)
                    {
                        gameToKeep.SourceEx = GameSignature.GameSourceEx.MANUAL_GAME_NODE;
                        if (!string.IsNullOrEmpty(goodSignature.DisplayIconPath))
                        {
                            gameToKeep.DisplayIconPath = goodSignature.DisplayIconPath;
                        }

                        // The registry values are put aside and written back after the merge loop,
                        // so the kept game ends with the manual entry's values whatever the merge
                        // sets.
                        if (!string.IsNullOrEmpty(goodSignature.RegistryKey))
                        {
                            gotRegistryInfo = true;
                            registryKey = goodSignature.RegistryKey;
                            registryPathKeyName = goodSignature.RegistryPathKeyName;
                        }
                    }
                }


                gameScanner.LogMessage($"Found a duplicate in the scanned games, keeping : {gameToKeep.DisplayName} - {gameToKeep.EntryGUID} - {gameToKeep.LaunchExe}");

                foreach (var toRemove in keptSignature)
                {
                    // The kept game takes over settings it lacks from each removed duplicate; the
                    // duplicate is then dropped from the list and its settings deleted.
                    gameToKeep.CopyMissingGameSignatureSettings(toRemove);

                    foundGamesList.Remove(toRemove);
                    gameScanner.LogMessage($"Removing : {toRemove.DisplayName} - {toRemove.EntryGUID} - {toRemove.LaunchExe}");
                    RemoveDuplicateGameSettings(userId, gameToKeep, toRemove);
                }

                //add the registry key info back if found.
                if (gotRegistryInfo)
                {
                    gameToKeep.RegistryKey = registryKey;
                    gameToKeep.RegistryPathKeyName = registryPathKeyName;
                }
            }

            // Remove duplicates among the scanned (non-manual) games based on launch exe, only one of the games will remain
            var foundGamesListWithWorkingDir = foundGamesList.Where(gs => !string.IsNullOrEmpty(gs.LaunchExe) && gs.SourceEx != GameSignature.GameSourceEx.MANUAL_GAME_NODE).ToList();
            // Phase two regroups the list as changed by phase one, taking only non-manual games,
            // so manual games are never removed here. For example, game.exe and GAME.EXE from two
            // registry sources fall into one group, and the same ordering picks the game to keep.
            foreach (var grp in foundGamesListWithWorkingDir.GroupBy(gs => gs.LaunchExe.ToLower()).Where(grp => grp.Count() > 1).ToList())
            {
                var keptSignature = grp.OrderByDescending(g => this.gameListAndSettingsManager.MasterGameListDictionary.ContainsKey(g.EntryGUID)).ThenByDescending(g => exeMappings.ContainsKey(g.LaunchExe))
                                        .ToList();
                var gameToKeep = keptSignature[0];
                keptSignature.Remove(gameToKeep);

                gameScanner.LogMessage($"Found a duplicate in the scanned games, keeping : {gameToKeep.DisplayName} - {gameToKeep.EntryGUID} - {gameToKeep.LaunchExe}");

                foreach (var toRemove in keptSignature)
                {
                    gameToKeep.CopyMissingGameSignatureSettings(toRemove);
                    foundGamesList.Remove(toRemove);
                    gameScanner.LogMessage($"Removing : {toRemove.DisplayName} - {toRemove.EntryGUID} - {toRemove.LaunchExe}");
                    RemoveDuplicateGameSettings(userId, gameToKeep, toRemove);
                }
            }

            //Remove any game signatures which were newly scanned but which are actually already in the user game list
            foreach (var g in foundGamesList.Where(g => userGameList.ContainsKey(g.EntryGUID)).ToList())
            {
                // Phase three keeps the UGL copy of a scanned game that is already in the UGL.
                // Because both share an EntryGUID, RemoveDuplicateGameSettings only trims the kept
                // settings to one entry instead of deleting them.
                if (userGameList.TryGetValue(g.EntryGUID, out var uglGame))
                {
                    gameScanner.LogMessage($"Found a duplicate in the scanned games that's in the UGL, keeping: {uglGame.DisplayName} - {uglGame.EntryGUID} - {uglGame.LaunchExe}");
                    gameScanner.LogMessage($"Removing: {g.DisplayName} - {g.EntryGUID} - {g.LaunchExe}");
                    uglGame.CopyMissingGameSignatureSettings(g);
                    foundGamesList.Remove(g);
                    RemoveDuplicateGameSettings(userId, uglGame, g);
                }
            }

            // Remove anything which is detected as a game but which is actually a LaunchHelper for another game (UnrealEngine, Squirrel, EA). Sometimes game signatures set these as the launch exe because they can't find the readme T_T
            var launchHelpGamesDict = new Dictionary<string, HashSet<Guid>>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var gs in foundGamesList)
            {
                //add launchexe and associated game signature entryguid to a dictionary of IncludedLaunchHelpers and GameSignatures that include them.
                //the Entry Guid may have dupes.
                foreach (var launchHelp in this.gameScannerStrategyDependencies.GameSignatureHelper.GetIncludedLaunchHelpers(gs))
                {
                    if (launchHelpGamesDict.TryGetValue(launchHelp, out var guids))
                    {
                        guids.Add(gs.EntryGUID);
                    }
                    else
                    {
                        guids = new HashSet<Guid> { gs.EntryGUID };
                        launchHelpGamesDict.Add(launchHelp, guids);
                    }
                }
            }

            // UGL entries are added as well, so a helper that belongs to a game in the user game
            // list is recognised even when that game was not found in this scan.
            foreach (var gs in userGameList)
            {
                //add launchexe and associated game signature entryguid to a dictionary of IncludedLaunchHelpers and GameSignatures that include them.
                //the Entry Guid is a dictionary key, so it shouldn't have dupes.
                foreach (var launchHelp in this.gameScannerStrategyDependencies.GameSignatureHelper.GetIncludedLaunchHelpers(gs.Value))
                {
                    if (launchHelpGamesDict.TryGetValue(launchHelp, out var guids))
                    {
                        guids.Add(gs.Key);
                    }
                    else
                    {
                        guids = new HashSet<Guid> { gs.Key };
                        launchHelpGamesDict.Add(launchHelp, guids);
                    }
                }
            }


            foreach (var kvp in launchHelpGamesDict)
            {

                // Logs each helper name followed by the EntryGUIDs of the games that own it.
                gameScanner.LogMessage($"LaunchHelpers and associated EntryGuids: {kvp.Key}");
                foreach (var x in kvp.Value)
                {
                    gameScanner.LogMessage(x.ToString());
                }
            }

            var removeFromScanGames = new List<GameSignature>();
            // Phase four removes a found game whose LaunchExe is some game's helper when its own
            // EntryGUID is not among that helper's owners. For example, if x.exe is owned by g1, a
            // found g2 launching x.exe is removed, while g1 launching x.exe stays.
            foreach (var gs in foundGamesList)
            {
                if (!string.IsNullOrEmpty(gs.LaunchExe))
                {
                    //launchexe is used as a dictionary key in this instance, so it should be unique
                    if (launchHelpGamesDict.TryGetValue(gs.LaunchExe, out var guids))
                    {
                        //it's a helper exe, so it must exist in guids, otherwise it's an actual game executable
                        if (!guids.Contains(gs.EntryGUID))
                        {
                            gameScanner.LogMessage($"LaunchHelpers detected as a game, removing: {gs.DisplayName} - {gs.EntryGUID} - {gs.LaunchExe}");
                            removeFromScanGames.Add(gs);
                        }
                    }
                }
            }

            // Removal happens after the loop because foundGamesList cannot change while it is
            // being enumerated; passing a null keep deletes all settings of the removed game.
            foreach (var gs in removeFromScanGames)
            {
                foundGamesList.Remove(gs);
                RemoveDuplicateGameSettings(userId, null, gs);
            }
        }

        private void SendToGoogleAnalytics(List<GameSignature> foundGamesList)
        {
            // Does nothing for an empty list; otherwise it measures the time since
            // dtOffsetScanStart and tallies the sources of the found games.
            if (foundGamesList.Count > 0)
            {


                DateTimeOffset utcOffsetScanEnd = DateTimeOffset.Now;

                TimeSpan diff = utcOffsetScanEnd.Subtract(this.dtOffsetScanStart);
                if (diff.TotalSeconds > 0)
                {
                    _ = diff.TotalSeconds;
                    _ = diff.TotalSeconds % 5;
                }

                // Group by Source
                var gameSignatureSources = new SortedDictionary<string, int>();
                foreach (GameSignature gs in foundGamesList)
                {
                    // The first game from a source stores 0 and each later one adds 1, so each
                    // value is the count minus one, and only sources seen at least twice pass the
                    // check below.
                    if (gameSignatureSources.ContainsKey(gs.SourceEx.ToString()))
                    {
                        gameSignatureSources[gs.SourceEx.ToString()] += 1;
                    }
                    else
                    {
                        gameSignatureSources.Add(gs.SourceEx.ToString(), 0);
                    }
                }

                var researchGameSignatureSources = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, int> kvp in gameSignatureSources)
                {
                    if (kvp.Value != 0)
                    {
                        researchGameSignatureSources.Append(kvp.Key + " - ");
                    }
                }

                // For sources [REG, REG, MANUAL] the builder holds "REG - ", and the trims reduce
                // it to "REG".
                researchGameSignatureSources.ToString().Trim().TrimEnd('-').Trim();
            }
        }
    }
}
