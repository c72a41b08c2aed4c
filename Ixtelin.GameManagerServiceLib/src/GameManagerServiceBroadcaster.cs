/*
 * Forwards events from the game list and settings manager, game process manager, game scanner,
 * EGID proxy, process monitor and service settings manager to every connected SignalR client
 * through an injected hub context. The constructor does all the wiring: it clears two stored JSON
 * entries, subscribes handlers and initializes the managers in a fixed order, and may start the
 * MGL poller in the background. If a step throws, it removes every subscription and rethrows. Each
 * broadcast handler is an async void method that checks Clients.All, awaits one hub call and logs
 * failures instead of rethrowing them. Signature lists are sent in chunks, and the process monitor
 * can be swapped at runtime with its subscriptions moved across.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.SignalR;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Handlers are protected virtual and are subscribed by method group, so a subclass override is
    /// the method attached to the events and later detached by the unregister methods.
    /// </summary>
    public class GameManagerServiceBroadcaster
    {
        /// <summary>
        /// Largest number of signatures in one PartialGameSignatureList message; the three list
        /// handlers page through their input in steps of this size.
        /// </summary>
        private static readonly int MaxGameListSize = 16;

        private readonly IEgidProxyApi egidProxyApi;
        private readonly IGameListAndSettingsManager gameListAndSettingsManager;
        private readonly IGameProcessManager gameProcessManager;
        private readonly IGameScanner gameScannerManager;
        /// <summary>
        /// Every broadcast goes through Clients.All on this context; when Clients or All is null,
        /// handlers skip the send without logging anything.
        /// </summary>
        private readonly IHubContext<GameManagerServiceHub, IGameManagerServiceHubClient> hubContext;


        private readonly ILog logger;

        /// <summary>
        /// Started only from InitializeEgid when polling is enabled, but Stop is called in
        /// UnregisterEgidEvents whether or not it was started.
        /// </summary>
        private readonly IMglPoller mglPoller;
        private readonly IServiceSettingsManager serviceSettingsManager;
        /// <summary>
        /// Not readonly because ProcessMonitorOnProcessMonitorChangedEvent replaces it, and
        /// UnregisterProcessMonitorEvents detaches from whichever monitor is current at that
        /// moment.
        /// </summary>
        private IProcessMonitor processMonitor;

        /// <summary>
        /// All collaborators come from the dependencies object except the hub context, which is
        /// passed separately; the instance is fully wired and subscribed when the constructor
        /// returns.
        /// </summary>
        public GameManagerServiceBroadcaster(IGameManagerServiceDependencies dependencies,
            IHubContext<GameManagerServiceHub, IGameManagerServiceHubClient> hubContext)
        {
            try
            {
                // The logger is assigned first so the catch block below can log even if a later
                // assignment or initialization step fails.
                logger = dependencies.Logger;
                gameListAndSettingsManager = dependencies.GameListAndSettingsManager;
                gameProcessManager = dependencies.GameProcessManager;
                gameScannerManager = dependencies.GameScannerManager;
                egidProxyApi = dependencies.EgidProxyApi;
                processMonitor = dependencies.ProcessMonitor;
                serviceSettingsManager = dependencies.ServiceSettingsManager;
                mglPoller = dependencies.MglPoller;
                this.hubContext = hubContext;
                // Order matters: the stored entries are cleared before any handler is attached,
                // and the settings subscription comes before InitializeEgid, which reads
                // ServiceSettings to decide whether to start polling.
                ClearRunningGameCountRegistry();
                InitializeServiceSettingsManager();
                // InitializeGameScanner catches and logs its own exceptions, so a failure there
                // does not reach the catch below; the other initialize steps have no guard of
                // their own.
                InitializeGameScanner();
                InitializeEgid();
                InitializeProcessMonitor();
            }
            catch (Exception ex)
            {
                // Each unregister method has its own try block, so one failing detach does not
                // stop the others, and the bare throw keeps the original stack trace for the
                // caller.
                logger?.Error($"Error starting GMS Service: {ex.Message}", ex);
                UnregisterServiceSettingsManagerEvents();
                UnregisterGameScannerEvents();
                UnregisterEgidEvents();
                UnregisterProcessMonitorEvents();
                throw;
            }
        }

        /// <summary>
        /// Runs on the finalizer thread and repeats the same four unregister calls as the
        /// constructor's failure path; only the Debug line here sits outside their exception
        /// guards.
        /// </summary>
        ~GameManagerServiceBroadcaster()
        {
            logger?.Debug("In GameManagerServiceBroadcaster destructor");
            UnregisterServiceSettingsManagerEvents();
            UnregisterGameScannerEvents();
            UnregisterEgidEvents();
            UnregisterProcessMonitorEvents();
        }

        /// <summary>
        /// Because the method is async void, the event raiser regains control at the first await
        /// and never sees the send's outcome; errors surface only in the log.
        /// </summary>
        protected virtual async void GameListAndSettingsManagerOnGameSettingsUpdatedEvent(object sender,
            GameSettingsListWithUserIdEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnGameSettingsListUpdatedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameSettingsListUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A null list counts as size zero; the do-while still sends one message, with Offset 0,
        /// TotalSize 0 and an empty SignatureList, so clients always get at least one update.
        /// </summary>
        protected virtual async void GameListAndSettingsManagerOnLocalGameListXmlUpdatedEvent(object sender,
            GameSignatureListEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                {
                    var offset = 0;
                    var totalSize = e.GameSignatures?.Count ?? 0;
                    // Example: 40 signatures produce three sends at offsets 0, 16 and 32 carrying
                    // 16, 16 and 8 items, each with TotalSize 40; exactly 16 signatures produce a
                    // single send, since 16 is not less than 16.
                    do
                    {
                        var list = new PartialGameSignatureList
                        {
                            Offset = offset,
                            TotalSize = totalSize,
                            SignatureList =
                                e.GameSignatures?
                                    .Skip(offset)
                                    .Take(MaxGameListSize)
                                    .ToList() ?? new List<GameSignature>()
                        };
                        // Chunks are awaited one after another, so they leave in offset order; if
                        // one send throws, the remaining chunks are skipped and the error is
                        // logged once.
                        await hubContext.Clients.All.OnLocalGameListXmlUpdatedEvent(list);
                        offset += MaxGameListSize;
                    }
                    while (offset < totalSize);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending LocalGameListXmlUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        protected virtual async void GameListAndSettingsManagerOnMasterGameListXmlUpdatedEvent(object sender,
            GameListPathEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnMasterGameListXmlUpdateEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending MasterGameListXmlUpdateEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same chunking as the local list handler, except the UserId from the event args is sent
        /// along with every chunk.
        /// </summary>
        protected virtual async void GameListAndSettingsManagerOnUserGameListXmlUpdatedEvent(object sender,
            GameSignatureListWithUserIdEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                {
                    var offset = 0;
                    var totalSize = e.GameSignatures?.Count ?? 0;
                    do
                    {
                        var list = new PartialGameSignatureList
                        {
                            Offset = offset,
                            TotalSize = totalSize,
                            SignatureList =
                                e.GameSignatures?
                                    .Skip(offset)
                                    .Take(MaxGameListSize)
                                    .ToList() ?? new List<GameSignature>()
                        };
                        await hubContext.Clients.All.OnUserGameListXmlUpdatedEvent(list, e.UserId);
                        offset += MaxGameListSize;
                    }
                    while (offset < totalSize);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending UserGameListXmlUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        protected virtual async void GameProcessManagerOnChildStartedEvent(object sender, ChildStartedEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnChildStartedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending ChildStartedEvent to clients: {ex.Message}", ex);
            }
        }

        protected virtual async void GameProcessManagerOnGameStartedEvent(object sender, GameSignatureEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnGameStartedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameStartedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A null GameSignatureWithPid skips both the log line and the broadcast; a null Signature
        /// inside it is tolerated and logs empty strings for name and executable.
        /// </summary>
        protected virtual async void GameProcessManagerOnGameStartedWithPidEvent(object sender,
            GameSignatureWithPidEventArgs e)
        {
            try
            {
                {
                    if (hubContext.Clients?.All != null && e.GameSignatureWithPid != null)
                    {
                        var signature = e.GameSignatureWithPid.Signature;
                        logger?.Info(
                            $"Game Started: {signature?.DisplayName ?? string.Empty}, LaunchExe = {signature?.LaunchExe ?? string.Empty}, PID = {e.GameSignatureWithPid.Pid}");
                        await hubContext.Clients.All.OnGameStartedWithPidEvent(e);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying Game Started With Pid", ex);
            }
        }

        protected virtual async void GameProcessManagerOnGameStoppedEvent(object sender, GameSignatureEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnGameStoppedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameStoppedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Mirrors the started-with-pid handler: nothing is sent when the payload is null, and a
        /// null Signature only blanks the logged fields.
        /// </summary>
        protected virtual async void GameProcessManagerOnGameStoppedWithPidEvent(object sender,
            GameSignatureWithPidEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithPid != null)
                {
                    var signature = e.GameSignatureWithPid.Signature;
                    logger?.Info(
                        $"Game Stopped: {signature?.DisplayName ?? string.Empty}, LaunchExe = {signature?.LaunchExe ?? string.Empty}, PID = {e.GameSignatureWithPid.Pid}");
                    await hubContext.Clients.All.OnGameStoppedWithPidEvent(e);
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying Game Stopped With Pid", ex);
            }
        }

        /// <summary>
        /// Logs the duration carried in the payload instead of a PID; the whole event args object
        /// is forwarded to clients unchanged.
        /// </summary>
        protected virtual async void GameProcessManagerOnGameStoppedWithDurationEvent(object sender,
            GameSignatureWithDurationEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithDuration != null)
                {
                    var signature = e.GameSignatureWithDuration.Signature;
                    logger?.Info(
                        $"Game Stopped: {signature?.DisplayName ?? string.Empty}, LaunchExe = {signature?.LaunchExe ?? string.Empty}, Duration = {e.GameSignatureWithDuration.Duration}");
                    await hubContext.Clients.All.OnGameStoppedWithDurationEvent(e);
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying Game Stopped With Pid", ex);
            }
        }

        /// <summary>
        /// Signature is dereferenced without a null check in the log line, so a null Signature ends
        /// in the catch block and nothing is sent to clients.
        /// </summary>
        protected virtual async void GameProcessManagerOnLeagueOfLegendsLauncherStartedEvent(object sender,
            GameSignatureWithPathEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithPath != null)
                {
                    {
                        logger?.Info(
                            $"League of Legends Launcher Started: {e.GameSignatureWithPath.Signature.DisplayName}, LaunchExe = {e.GameSignatureWithPath.Signature.LaunchExe}, LaucherPath = {e.GameSignatureWithPath.Path}");
                        await hubContext.Clients.All.OnLeagueOfLegendsLauncherStartedEvent(e);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying League of Legends Launcher Started", ex);
            }
        }

        protected virtual async void GameProcessManagerOnLeagueOfLegendsLauncherStoppedEvent(object sender,
            GameSignatureWithPathEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithPath != null)
                {
                    {
                        logger?.Info(
                            $"League of Legends Launcher Stopped: {e.GameSignatureWithPath.Signature.DisplayName}, LaunchExe = {e.GameSignatureWithPath.Signature.LaunchExe}, LauncherPath = {e.GameSignatureWithPath.Path}");
                        await hubContext.Clients.All.OnLeagueOfLegendsLauncherStoppedEvent(e);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying League of Legends Launcher Stopped", ex);
            }
        }

        /// <summary>
        /// Same pattern as the launcher handlers: a null payload skips the send, and a null
        /// Signature inside it lands in the catch block before the broadcast.
        /// </summary>
        protected virtual async void GameProcessManagerOnLeagueOfLegendsStartedEvent(object sender,
            GameSignatureWithPidEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithPid != null)
                {
                    logger?.Info(
                        $"League of Legends Started: {e.GameSignatureWithPid.Signature.DisplayName}, LaunchExe = {e.GameSignatureWithPid.Signature.LaunchExe}, PID = {e.GameSignatureWithPid.Pid}");
                    await hubContext.Clients.All.OnLeagueOfLegendsStartedEvent(e);
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying League of Legends Started", ex);
            }
        }

        protected virtual async void GameProcessManagerOnLeagueOfLegendsStoppedEvent(object sender,
            GameSignatureWithPidEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null && e.GameSignatureWithPid != null)
                {
                    logger?.Info(
                        $"League of Legends Stopped: {e.GameSignatureWithPid.Signature.DisplayName}, LaunchExe = {e.GameSignatureWithPid.Signature.LaunchExe}, PID = {e.GameSignatureWithPid.Pid}");
                    await hubContext.Clients.All.OnLeagueOfLegendsStoppedEvent(e);
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Exception notifying League of Legends Stopped", ex);
            }
        }

        /// <summary>
        /// Subscribed to GameFoundEvent on both the game list and settings manager and the game
        /// scanner, so clients get one message per raise from either source.
        /// </summary>
        protected virtual async void GameScannerManagerOnGameFoundEvent(object sender, GameSignatureEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnGameFoundEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameFoundEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Same chunking as the list handlers; ScanCompleted is repeated on every chunk, so clients
        /// see the flag however many chunks a scan produces.
        /// </summary>
        protected virtual async void GameScannerManagerOnScanFinishedEvent(object sender,
            ScannedGameSignatureListEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                {
                    var offset = 0;
                    var totalSize = e.GameSignatures?.Count ?? 0;
                    do
                    {
                        var list = new PartialGameSignatureList
                        {
                            Offset = offset,
                            TotalSize = totalSize,
                            SignatureList =
                                e.GameSignatures?
                                    .Skip(offset)
                                    .Take(MaxGameListSize)
                                    .ToList() ?? new List<GameSignature>()
                        };
                        await hubContext.Clients.All.OnGameScanFinishedEvent(list, e.ScanCompleted);
                        offset += MaxGameListSize;
                    }
                    while (offset < totalSize);
                }
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameScannerManagerOnScanFinishedEvent to clients: {ex.Message}", ex);
            }
        }

        protected virtual async void GameScannerManagerOnScanStartedEvent(object sender, GameScanningEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnScanningStartedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending GameScannerManagerOnScanFinishedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Forwards only Status and ErrorMessage from the args instead of the whole object.
        /// </summary>
        protected virtual async void MglProxyApiOnMglDownloadStatusNotificationEvent(object sender,
            EgidDownloadNotifyStatusEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnNotifyMglDownloadStatusEvent(e.Status, e.ErrorMessage);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending NotifyMglDownloadStatusEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Not an event handler itself; ServiceSettingsManagerOnServiceSettingsUpdatedEvent drops
        /// the sender and calls this, and because it is async void that caller returns before the
        /// send finishes.
        /// </summary>
        protected virtual async void NotifyServiceSettingsUpdated(ServiceSettingsUpdatedEventArgs args)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnServiceSettingsUpdatedEvent(args);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending ServiceSettingsUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Receives LocalGameSignatureUpdatedEvent from the game list and settings manager and
        /// GameSignatureUpdatedEvent from the game scanner; both reach clients as the same hub
        /// call.
        /// </summary>
        protected virtual async void OnLocalGameSignatureUpdatedEvent(object sender, GameSignatureUpdatedEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnLocalGameSignatureUpdatedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending LocalGameSignatureUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        protected virtual async void OnUserGameSignatureUpdatedEvent(object sender, GameSignatureUpdatedEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnUserGameSignatureUpdatedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error($"Error sending UserGameSignatureUpdatedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Moves every subscription from the old monitor to the one in args, including this handler
        /// itself, so later swaps are followed as well. Unlike the broadcast handlers it has no try
        /// block, so an exception reaches whoever raised the event.
        /// </summary>
        protected virtual void ProcessMonitorOnProcessMonitorChangedEvent(object sender,
            ProcessMonitorChangedEventArgs args)
        {
            logger?.Debug("Changing Process Monitor");
            // Detaching has to happen before the field is overwritten, because afterwards the old
            // monitor can no longer be reached from here.
            processMonitor.ProcessStartedEvent -=
                ProcessMonitorOnProcessStartedEvent;
            processMonitor.ProcessStoppedEvent -=
                ProcessMonitorOnProcessStoppedEvent;
            processMonitor.ProcessMonitorChangedEvent -=
                ProcessMonitorOnProcessMonitorChangedEvent;

            // If NewProcessMonitor is null, the += lines below throw after the old monitor has
            // already been detached.
            processMonitor = args.NewProcessMonitor;

            processMonitor.ProcessStartedEvent +=
                ProcessMonitorOnProcessStartedEvent;
            processMonitor.ProcessStoppedEvent +=
                ProcessMonitorOnProcessStoppedEvent;
            processMonitor.ProcessMonitorChangedEvent +=
                ProcessMonitorOnProcessMonitorChangedEvent;
        }

        protected virtual async void ProcessMonitorOnProcessStartedEvent(object sender, ProcessInfoEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnProcessStartedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error(
                    $"Error sending ProcessMonitorOnProcessStartedEvent to clients: {ex.Message}",
                    ex);
            }
        }

        protected virtual async void ProcessMonitorOnProcessStoppedEvent(object sender, ProcessInfoEventArgs e)
        {
            try
            {
                if (hubContext.Clients?.All != null)
                    await hubContext.Clients.All.OnProcessStoppedEvent(e);
            }
            catch (Exception ex)
            {
                logger?.Error(
                    $"Error sending ProcessMonitorOnProcessStoppedEvent to clients: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Returns the Configuration string of the entry assembly's first
        /// AssemblyConfigurationAttribute; when there is no entry assembly or no such attribute,
        /// the result is "Unknown".
        /// </summary>
        private string GetAssemblyConfiguration()
        {
            var configuration = "Unknown";
            var assembly = Assembly.GetEntryAssembly();
            if (assembly != null)
            {
                var attrs = assembly.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false);
                if (attrs.Length > 0)
                {
                    configuration = ((AssemblyConfigurationAttribute)attrs[0]).Configuration;
                }
            }
            return configuration;
        }

        /// <summary>
        /// Called after InitializeServiceSettingsManager so the settings are available for the
        /// polling check; the proxy is initialized before its notification event is subscribed.
        /// </summary>
        private void InitializeEgid()
        {
            logger?.Debug("Initializing EGID");

            egidProxyApi.Initialize();
            egidProxyApi.MglDownloadStatusNotificationEvent +=
                MglProxyApiOnMglDownloadStatusNotificationEvent;
            // Polling starts only when ServiceSettings is non-null and PollingEnabled is true;
            // Task.Run with a discarded result lets the constructor continue without waiting, and
            // exceptions from StartAsync are not observed here.
            if (serviceSettingsManager.ServiceSettings != null &&
                serviceSettingsManager.ServiceSettings.PollingEnabled)
                _ = Task.Run(async () =>
                {
                    // ServiceSettings is read again inside the task, so the interval used is
                    // whatever the settings hold when the task runs.
                    await mglPoller.StartAsync(serviceSettingsManager.ServiceSettings.PollingInterval);
                });
        }

        /// <summary>
        /// Subscribes all game list, process manager and scanner handlers around the managers'
        /// Initialize calls, then loads the local game list. Any exception is written to the
        /// console and logged as Fatal but not rethrown, so the constructor carries on.
        /// </summary>
        private void InitializeGameScanner()
        {
            try
            {
                logger?.Debug("Initializing Game Scanner");
                // Throws if there is no entry assembly; the catch below then skips every
                // subscription that follows, and the service runs without those handlers.
                var gmsVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
                var gmsConfiguration = GetAssemblyConfiguration();
                logger?.Debug($"GameManagerService Version = {gmsVersion}");
                logger?.Debug($"GameManagerService Configuration = {gmsConfiguration}");


                logger?.Debug("Registering events");
                //IMPORTANT : Register my main events before initialize call as initialize starts the gameScanning and we want to catch the scanning related events .
                gameListAndSettingsManager.MasterGameListXmlUpdatedEvent +=
                    GameListAndSettingsManagerOnMasterGameListXmlUpdatedEvent;

                logger?.Debug("Initializing GameListAndSettingsManager");
                gameListAndSettingsManager.Initialize();
                // Configure receives null here; what that selects depends on the manager's own
                // implementation.
                gameListAndSettingsManager.Configure(null);
                //Register more events after initialize call , as if these events trigger before Initialize is called , gmsvc will receive an error and retry until initialize function is called again by LC.
                gameListAndSettingsManager.UserGameListXmlUpdatedEvent +=
                    GameListAndSettingsManagerOnUserGameListXmlUpdatedEvent;
                gameListAndSettingsManager.LocalGameListXmlUpdatedEvent +=
                    GameListAndSettingsManagerOnLocalGameListXmlUpdatedEvent;
                gameListAndSettingsManager.GameSettingsUpdatedEvent +=
                    GameListAndSettingsManagerOnGameSettingsUpdatedEvent;
                gameListAndSettingsManager.LocalGameSignatureUpdatedEvent += OnLocalGameSignatureUpdatedEvent;
                gameListAndSettingsManager.UserGameSignatureUpdatedEvent += OnUserGameSignatureUpdatedEvent;
                // The game list and settings manager's GameFoundEvent shares its handler with the
                // scanner's GameFoundEvent subscribed further down.
                gameListAndSettingsManager.GameFoundEvent += GameScannerManagerOnGameFoundEvent;


                logger?.Debug("Registering IGameProcessManager Events");
                // The process manager is initialized before its handlers are attached, so events
                // it raises during Initialize are not forwarded.
                gameProcessManager.Initialize();
                gameProcessManager.ChildStartedEvent +=
                    GameProcessManagerOnChildStartedEvent;
                gameProcessManager.GameStartedEvent +=
                    GameProcessManagerOnGameStartedEvent;
                gameProcessManager.GameStartedWithPidEvent +=
                    GameProcessManagerOnGameStartedWithPidEvent;
                gameProcessManager.GameStoppedEvent +=
                    GameProcessManagerOnGameStoppedEvent;
                gameProcessManager.GameStoppedWithPidEvent +=
                    GameProcessManagerOnGameStoppedWithPidEvent;
                gameProcessManager.GameStoppedWithDurationEvent +=
                    GameProcessManagerOnGameStoppedWithDurationEvent;
                gameProcessManager.LeagueOfLegendsStartedEvent +=
                    GameProcessManagerOnLeagueOfLegendsStartedEvent;
                gameProcessManager.LeagueOfLegendsStoppedEvent +=
                    GameProcessManagerOnLeagueOfLegendsStoppedEvent;
                gameProcessManager.LeagueOfLegendsLauncherStartedEvent +=
                    GameProcessManagerOnLeagueOfLegendsLauncherStartedEvent;
                gameProcessManager.LeagueOfLegendsLauncherStoppedEvent +=
                    GameProcessManagerOnLeagueOfLegendsLauncherStoppedEvent;

                // The scanner's events are attached after gameListAndSettingsManager.Initialize
                // has run.
                gameScannerManager.ScanFinishedEvent += GameScannerManagerOnScanFinishedEvent;
                gameScannerManager.ScanStartedEvent += GameScannerManagerOnScanStartedEvent;
                gameScannerManager.GameFoundEvent += GameScannerManagerOnGameFoundEvent;
                // The scanner's signature updates are routed to the local-signature handler, the
                // same one used for the game list manager's local updates.
                gameScannerManager.GameSignatureUpdatedEvent += OnLocalGameSignatureUpdatedEvent;

                logger?.Debug("Loading local game list");
                // Runs last so that every handler above is already attached when the local list is
                // loaded; the null argument is passed through unchanged.
                gameListAndSettingsManager.GetLocalGameList(null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception initializing the Game Scanner : {ex.Message}");
                logger?.Fatal("Exception initializing the Game Scanner", ex);
            }
        }

        /// <summary>
        /// Attaches to the monitor held in the field at construction;
        /// ProcessMonitorOnProcessMonitorChangedEvent later moves these same three subscriptions to
        /// a replacement.
        /// </summary>
        private void InitializeProcessMonitor()
        {
            logger?.Debug("Subscribing to ProcessMonitor events");
            processMonitor.ProcessStartedEvent += ProcessMonitorOnProcessStartedEvent;
            processMonitor.ProcessStoppedEvent += ProcessMonitorOnProcessStoppedEvent;
            processMonitor.ProcessMonitorChangedEvent += ProcessMonitorOnProcessMonitorChangedEvent;
        }

        /// <summary>
        /// Attaches the only service settings handler; it runs before the game scanner and EGID
        /// initialize steps in the constructor.
        /// </summary>
        private void InitializeServiceSettingsManager()
        {
            serviceSettingsManager.ServiceSettingsUpdatedEvent +=
                ServiceSettingsManagerOnServiceSettingsUpdatedEvent;
        }

        private void ServiceSettingsManagerOnServiceSettingsUpdatedEvent(object sender,
            ServiceSettingsUpdatedEventArgs args)
        {
            NotifyServiceSettingsUpdated(args);
        }

        /// <summary>
        /// Detaches the download notification and stops the poller; mglPoller is null-checked here,
        /// but egidProxyApi is not, so a null proxy lands in the catch and Stop is skipped.
        /// </summary>
        private void UnregisterEgidEvents()
        {
            try
            {
                logger?.Debug("Unregistering EGID Events");
                egidProxyApi.MglDownloadStatusNotificationEvent -=
                    MglProxyApiOnMglDownloadStatusNotificationEvent;
                mglPoller?.Stop();
            }
            catch (Exception ex)
            {
                logger?.Fatal("Exception unregistering the EGID", ex);
            }
        }

        /// <summary>
        /// Reverses InitializeGameScanner: detaches the master list handler, calls Unregister on
        /// the game list manager, detaches its remaining handlers, then does the same for the
        /// process manager and the scanner. A single try block covers all of it, so an exception
        /// partway through leaves every later subscription attached.
        /// </summary>
        private void UnregisterGameScannerEvents()
        {
            try
            {
                logger?.Debug("Unregistering Game Scanner Events");
                gameListAndSettingsManager.MasterGameListXmlUpdatedEvent -=
                    GameListAndSettingsManagerOnMasterGameListXmlUpdatedEvent;
                logger?.Debug("Unregistering GameListAndSettingsManager Events");
                // Unregister is called between detaching the master list handler and detaching the
                // others, which matches the order used when subscribing.
                gameListAndSettingsManager.Unregister();
                gameListAndSettingsManager.UserGameListXmlUpdatedEvent -=
                    GameListAndSettingsManagerOnUserGameListXmlUpdatedEvent;
                gameListAndSettingsManager.LocalGameListXmlUpdatedEvent -=
                    GameListAndSettingsManagerOnLocalGameListXmlUpdatedEvent;
                gameListAndSettingsManager.GameSettingsUpdatedEvent -=
                    GameListAndSettingsManagerOnGameSettingsUpdatedEvent;
                gameListAndSettingsManager.LocalGameSignatureUpdatedEvent -= OnLocalGameSignatureUpdatedEvent;
                gameListAndSettingsManager.UserGameSignatureUpdatedEvent -= OnUserGameSignatureUpdatedEvent;
                gameListAndSettingsManager.GameFoundEvent -= GameScannerManagerOnGameFoundEvent;


                logger?.Debug("Unregistering IGameProcessManager Events");
                // The process manager's Unregister call comes before its handlers are removed, the
                // reverse of initialization, where Initialize runs before they are added.
                gameProcessManager.Unregister();
                gameProcessManager.ChildStartedEvent -=
                    GameProcessManagerOnChildStartedEvent;
                gameProcessManager.GameStartedEvent -=
                    GameProcessManagerOnGameStartedEvent;
                gameProcessManager.GameStartedWithPidEvent -=
                    GameProcessManagerOnGameStartedWithPidEvent;
                gameProcessManager.GameStoppedEvent -=
                    GameProcessManagerOnGameStoppedEvent;
                gameProcessManager.GameStoppedWithPidEvent -=
                    GameProcessManagerOnGameStoppedWithPidEvent;
                gameProcessManager.GameStoppedWithDurationEvent -=
                    GameProcessManagerOnGameStoppedWithDurationEvent;
                gameProcessManager.LeagueOfLegendsStartedEvent -=
                    GameProcessManagerOnLeagueOfLegendsStartedEvent;
                gameProcessManager.LeagueOfLegendsStoppedEvent -=
                    GameProcessManagerOnLeagueOfLegendsStoppedEvent;
                gameProcessManager.LeagueOfLegendsLauncherStartedEvent -=
                    GameProcessManagerOnLeagueOfLegendsLauncherStartedEvent;
                gameProcessManager.LeagueOfLegendsLauncherStoppedEvent -=
                    GameProcessManagerOnLeagueOfLegendsLauncherStoppedEvent;


                gameScannerManager.ScanFinishedEvent -= GameScannerManagerOnScanFinishedEvent;
                gameScannerManager.ScanStartedEvent -= GameScannerManagerOnScanStartedEvent;
                gameScannerManager.GameFoundEvent -= GameScannerManagerOnGameFoundEvent;
                gameScannerManager.GameSignatureUpdatedEvent -= OnLocalGameSignatureUpdatedEvent;
            }
            catch (Exception ex)
            {
                logger?.Fatal("Exception unregistering the Game Scanner", ex);
            }
        }

        /// <summary>
        /// Operates on the current processMonitor field, so after a swap it detaches from the
        /// newest monitor rather than the one supplied at construction.
        /// </summary>
        private void UnregisterProcessMonitorEvents()
        {
            try
            {
                logger?.Debug("Unregistering Process Monitor Events");
                processMonitor.ProcessStartedEvent -=
                    ProcessMonitorOnProcessStartedEvent;
                processMonitor.ProcessStoppedEvent -=
                    ProcessMonitorOnProcessStoppedEvent;
                processMonitor.ProcessMonitorChangedEvent -=
                    ProcessMonitorOnProcessMonitorChangedEvent;
            }
            catch (Exception ex)
            {
                logger?.Fatal("Exception unregistering the Process Monitor", ex);
            }
        }

        /// <summary>
        /// Removes the single settings handler; a failure is logged as Fatal and not rethrown, like
        /// the other unregister methods.
        /// </summary>
        private void UnregisterServiceSettingsManagerEvents()
        {
            try
            {
                logger?.Debug("Unregistering ServiceSettingsManager Events");
                serviceSettingsManager.ServiceSettingsUpdatedEvent -=
                    ServiceSettingsManagerOnServiceSettingsUpdatedEvent;
            }
            catch (Exception ex)
            {
                logger?.Fatal("Exception unregistering ServiceSettingsManager Events", ex);
            }
        }

        /// <summary>
        /// Runs first in the constructor, before any subscription; registryKeyList is built from
        /// registryPath, so the two cleared keys are "RunningCount" and "LastUpdate".
        /// </summary>
        private void ClearRunningGameCountRegistry()
        {
            var registryPath = "RunningCount";
            var registryKeyList = $"{registryPath}";
            var registryKeyListDateUpdated = "LastUpdate";

            // The two clears run in sequence with no guard, so an exception from the first skips
            // the second and reaches the constructor's catch block.
            JsonHelper.clearGmsJsonInfo(registryKeyList);
            JsonHelper.clearGmsJsonInfo(registryKeyListDateUpdated);
        }
    }
}
