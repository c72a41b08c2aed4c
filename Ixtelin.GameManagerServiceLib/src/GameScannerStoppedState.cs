/*
 * Represents the idle scanner: both StartScan overloads pass straight to the controller and return
 * its code, while StopScan answers GS_SCAN_IDLE without calling it, the reverse of
 * GameScannerScanningState.
 */
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
namespace Ixtelin.GameManagerServiceLib
{
    public class GameScannerStoppedState : IGameScannerState
    {
        private IGameScannerController gameScannerController;
        public GameScannerStoppedState(IGameScannerController gameScannerController)
        {
            this.gameScannerController = gameScannerController;
        }

        public bool IsScanning { get { return false; } }
        public GameScannerErrorCode StartScan(string userId)
        {
            return gameScannerController.StartScan(userId);
        }
        public GameScannerErrorCode StartScan(string userId, System.Collections.Generic.Dictionary<ScanPriority, System.Collections.Generic.List<IGameScannerStrategy>> scanningStrategies)
        {
            return gameScannerController.StartScan(userId, scanningStrategies);
        }
        public GameScannerErrorCode StopScan() { return GameScannerErrorCode.GS_SCAN_IDLE; }
    }
}
