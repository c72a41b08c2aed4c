/*
 * Represents the scanner during a scan, alongside GameScannerStoppedState; each state answers
 * IsScanning on its own and decides which calls reach the shared controller.
 */
using System.Collections.Generic;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// State used while a scan runs: both StartScan overloads refuse with GS_SCAN_IN_PROGRESS and only
    /// StopScan reaches the controller.
    /// </summary>
    public class GameScannerScanningState : IGameScannerState
    {
        private IGameScannerController gameScannerController;
        public GameScannerScanningState(IGameScannerController gameScannerController)
        {
            this.gameScannerController = gameScannerController;
        }

        public bool IsScanning { get { return true; } }
        public GameScannerErrorCode StartScan(string userId)
        {
            return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
        }
        public GameScannerErrorCode StartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies)
        {
            return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
        }
        public GameScannerErrorCode StopScan()
        {
            // Passes the controller's code back unchanged; this object does not switch to the
            // stopped state itself, and that change happens outside this class.
            return gameScannerController.StopScan();
        }
    }
}
