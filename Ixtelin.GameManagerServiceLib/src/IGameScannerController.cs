/*
 * The controller is given its scanner through SetGameScanner, not a constructor, and exposes the
 * same start and stop calls.
 */
using static Ixtelin.GameScannerCommon.Common;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScannerController
    {
        void SetGameScanner(IGameScanner gameScanner);
        GameScannerErrorCode StartScan(string userId);
        GameScannerErrorCode StartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies);
        GameScannerErrorCode StopScan();
    }
}
