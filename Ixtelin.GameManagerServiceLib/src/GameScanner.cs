/*
 * Exposes game scanning through a swappable state object. StartScan and StopScan go straight to
 * the current IGameScannerState, so their result codes depend on which state is active. The
 * controller gets a back-reference at construction, and the scanner starts in a stopped state made
 * by the factory. SetState swaps the state, passes the same state to the list-and-settings manager
 * and logs it. The Notify methods turn calls from states or the controller into the four public
 * events.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using Ixtelin.GameScannerCommon;
    using static Ixtelin.GameScannerCommon.Common;

    #region GameScanner
    public class GameScanner : IGameScanner
    {
        #region Fields
        private readonly IGameListAndSettingsManager gameListAndSettingsManager;
        private readonly IGameScannerStateFactory gameScannerStateFactory;
        private readonly ILog logger;
        /// <summary>
        /// Not readonly, unlike the fields above, but it is only assigned in the constructor.
        /// </summary>
        private IGameScannerController gameScannerController;
        /// <summary>
        /// Changes only through SetState, which also keeps the list-and-settings manager's copy in
        /// step.
        /// </summary>
        private IGameScannerState gameScannerState;
        #endregion
        #region Ctor
        public GameScanner(IGameListAndSettingsManager gameListAndSettingsManager, ILog logger, IGameScannerController gameScannerController, IGameScannerStateFactory gameScannerStateFactory)
        {
            this.gameListAndSettingsManager = gameListAndSettingsManager;
            this.logger = logger;
            this.gameScannerController = gameScannerController;
            this.gameScannerStateFactory = gameScannerStateFactory;

            // Registration runs before the first state exists, so the controller already holds
            // this scanner by the time the stopped state is built from it.
            this.gameScannerController.SetGameScanner(this);

            // Goes through SetState instead of assigning the field so the manager is also told and
            // a log entry is written. Without this line the field stays null and IsScanning or
            // StartScan would throw NullReferenceException.
            this.SetState(this.gameScannerStateFactory.CreateStoppedState(this.gameScannerController));
        }

        #endregion
        #region Events
        /// <summary>
        /// Occurs when [game found event].
        /// </summary>
        public event EventHandler<GameSignatureEventArgs> GameFoundEvent;

        /// <summary>
        /// Occurs when [game signature updated event].
        /// </summary>
        public event EventHandler<GameSignatureUpdatedEventArgs> GameSignatureUpdatedEvent;

        /// <summary>
        /// Occurs when [scan finished event].
        /// </summary>
        public event EventHandler<ScannedGameSignatureListEventArgs> ScanFinishedEvent;

        /// <summary>
        /// Occurs when [scan started event].
        /// </summary>
        public event EventHandler<GameScanningEventArgs> ScanStartedEvent;
        #endregion
        #region Public

        /// <inheritdoc />
        public bool IsScanning()
        {
            Console.WriteLine("IsScanning: " + this.gameScannerState.IsScanning);
            return this.gameScannerState.IsScanning;
        }

        /// <inheritdoc />
        public void LogErrorMessage(string message)
        {
            string fullMessage = "GameListAndSettingsManager: " + message;
            Console.WriteLine("Error: " + fullMessage);
            // The null-conditional call means a missing logger only drops the log entry; the
            // console line above is still written.
            this.logger?.Error(fullMessage);
        }

        /// <inheritdoc />
        public void LogMessage(string message)
        {
            string fullMessage = "GameListAndSettingsManager: " + message;
            Console.WriteLine("DEBUG: " + fullMessage);
            this.logger?.Debug(fullMessage);
        }

        /// <inheritdoc />
        public void NotifyGameFound(GameSignature gameSignature)
        {
            // With no subscribers nothing happens; each call builds a fresh event-args object.
            this.GameFoundEvent?.Invoke(this, new GameSignatureEventArgs(gameSignature));
        }

        /// <inheritdoc />
        public void NotifyGameSignatureUpdated(GameSignature gameSignature, string propertyName)
        {
            this.GameSignatureUpdatedEvent?.Invoke(this, new GameSignatureUpdatedEventArgs(gameSignature, propertyName));
        }

        /// <inheritdoc />
        public void NotifyScanFinished(List<GameSignature> gameSignatureList, bool scanCompleted)
        {
            // The scanCompleted flag reaches subscribers unchanged alongside the signature list.
            this.ScanFinishedEvent?.Invoke(this, new ScannedGameSignatureListEventArgs(gameSignatureList, scanCompleted));
        }

        /// <inheritdoc />
        public void NotifyScanStarted()
        {
            // Always reports true, since this is raised only when a scan begins.
            this.ScanStartedEvent?.Invoke(this, new GameScanningEventArgs(true));
        }

        /// <inheritdoc />
        public void SetState(IGameScannerState state)
        {
            // The field is set before the manager is told and before logging, so the log message
            // reports the new state's IsScanning.
            this.gameScannerState = state;
            this.gameListAndSettingsManager.SetGameScannerState(state);
            this.LogMessage("IsScanning state is set to:" + this.gameScannerState.IsScanning);
        }

        /// <inheritdoc />
        public GameScannerErrorCode StartScan(string userId)
        {
            // Whether a scan begins, and which error code comes back, depends entirely on the
            // current state object.
            return this.gameScannerState.StartScan(userId);
        }

        /// <inheritdoc />
        public GameScannerErrorCode StartScan(string userId,
            Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies)
        {
            // Same delegation, but passes the strategies grouped by priority for the state to use.
            return this.gameScannerState.StartScan(userId, scanningStrategies);
        }

        /// <inheritdoc />
        public GameScannerErrorCode StopScan()
        {
            return this.gameScannerState.StopScan();
        }

        #endregion
    }
    #endregion
}
