/*
 * Represents one scanner state: it reports IsScanning and answers the same start and stop calls,
 * so the scanner can forward them to whichever state is current.
 */
using static Ixtelin.GameScannerCommon.Common;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScannerState
    {
        bool IsScanning { get; }
        GameScannerErrorCode StartScan(string userId);
        GameScannerErrorCode StartScan(string userId, Dictionary<ScanPriority, List<IGameScannerStrategy>> scanningStrategies);
        GameScannerErrorCode StopScan();
    }
}
