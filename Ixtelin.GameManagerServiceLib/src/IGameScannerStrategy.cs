/*
 * Declares one source of games for the scanner, with a blocking Scan and a Task-returning
 * ScanAsync.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScannerStrategy
    {
        event EventHandler<GameSignatureEventArgs> GameFoundEvent;

        IGameScannerStrategyDependencies Dependencies { get; set; }

        void ResetStopScanFlag();
        /// <summary>
        /// Receives the list manager, the shared scan data, a concurrent queue for icon-extraction
        /// tasks that each yield a GameSignature, and the user id.
        /// </summary>
        void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, System.Collections.Concurrent.ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId);
        Task ScanAsync(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, System.Collections.Concurrent.ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId);
        /// <summary>
        /// Paired with ResetStopScanFlag, so a stop request can be cleared before the strategy is
        /// scanned again.
        /// </summary>
        void StopScan();
    }
}
