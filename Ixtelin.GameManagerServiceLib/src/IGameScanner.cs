/*
 * Declares the scanner, which is driven through a swappable IGameScannerState set by SetState.
 * StartScan and StopScan return error codes, and IsScanning reports progress. The four Notify
 * methods match the four events by name: scan started, game found, signature updated and scan
 * finished. NotifyScanFinished carries the result list and whether the scan completed.
 */
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScanner
    {
        event System.EventHandler<GameSignatureEventArgs> GameFoundEvent;
        event System.EventHandler<GameSignatureUpdatedEventArgs> GameSignatureUpdatedEvent;
        event System.EventHandler<ScannedGameSignatureListEventArgs> ScanFinishedEvent;
        event System.EventHandler<GameScanningEventArgs> ScanStartedEvent;
        bool IsScanning();
        void LogErrorMessage(string message);
        void LogMessage(string message);
        void NotifyGameFound(GameSignature gameSignature);
        void NotifyGameSignatureUpdated(GameSignature gameSignature, string propertyName);
        void NotifyScanFinished(List<GameSignature> gameSignatureList, bool scanCompleted);
        void NotifyScanStarted();
        void SetState(IGameScannerState state);
        GameScannerErrorCode StartScan(string userId);
        /// <summary>
        /// Takes the strategies to run, grouped by ScanPriority.
        /// </summary>
        GameScannerErrorCode StartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies);
        GameScannerErrorCode StopScan();
    }
}
