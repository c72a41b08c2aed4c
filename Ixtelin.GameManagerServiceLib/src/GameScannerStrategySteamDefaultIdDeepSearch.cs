/*
 * Walks the master game list once the Steam folder is known and checks each entry against a chain
 * of filters; the loop itself adds or changes nothing. DetectSteamPath must run before the folder
 * check, because SteamPath is only set there. Entries that pass CanSkipGame and the Steam source,
 * Steam id and DefaultExe checks reach the end of the loop body with no further action.
 */
using System;
using System.Collections.Concurrent;
using System.IO;


using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Excluded from discovery; like the non-deep variant it filters but adds no games.
    /// </summary>
    [ExcludeGameScanningStrategy]
    [GameScanStrategyPriority(ScanPriority.Lowest)]
    public class GameScannerStrategySteamDefaultIdDeepSearch : GameScannerStrategySteamBase
    {
        public GameScannerStrategySteamDefaultIdDeepSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamDefaultIdDeep Search");
            DateTime scanTimeStart = DateTime.Now;

            DetectSteamPath();
            // Returning here skips both the finish and duration logs.
            if (string.IsNullOrEmpty(SteamPath) || !Directory.Exists(SteamPath))
            {
                return;
            }

            foreach (GameSignature masterSignature in gameListAndSettingsManager.MasterGameListDictionary.Values)
            {
                // The stop flag is checked before any filter, so a stop request ends the walk at
                // the next entry.
                if(GetStopScanFlag())
                {
                    break;
                }

                // CanSkipGame runs first, so entries already in the user's list or already found
                // are dropped before the cheaper source checks.
                if (CanSkipGame(masterSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    continue;
                }

                if (masterSignature.SourceEx != GameSignature.GameSourceEx.STEAM)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(masterSignature.SourceExId))
                {
                    continue;
                }

                // Entries also need a DefaultExe, the file name a deeper search would look for.
                if (string.IsNullOrEmpty(masterSignature.DefaultExe))
                {
                    continue;
                }
            }
            LogMessage("Finished SteamDefaultIdDeep Search");
            DateTime scanTimeEnd = DateTime.Now;
            // The duration is wall-clock time from DateTime.Now, so a system clock change during
            // the scan skews the reported seconds.
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do SteamDefaultIdDeep Search");
        }
    }
}
