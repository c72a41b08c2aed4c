/*
 * Steam strategy that walks the master game list once DetectSteamPath has found an existing Steam
 * folder. Scan returns at once when no path is found or the folder is absent. Otherwise it passes
 * over master entries that CanSkipGame rejects, that are not from Steam, or that lack a Steam id,
 * and stops early when the stop flag is set.
 */
using System.Collections.Concurrent;
using System.IO;


using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [ExcludeGameScanningStrategy]
    [GameScanStrategyPriority(ScanPriority.Lowest)]
    public class GameScannerStrategySteamDefaultId : GameScannerStrategySteamBase
    {
        public GameScannerStrategySteamDefaultId(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamDefaultId Search");

            DetectSteamPath();
            // This early return skips the finish log line, whereas a stop-flag break still reaches
            // it.
            if (string.IsNullOrEmpty(SteamPath) || !Directory.Exists(SteamPath))
            {
                return;
            }

            foreach (GameSignature masterSignature in gameListAndSettingsManager.MasterGameListDictionary.Values)
            {
                if (GetStopScanFlag())
                {
                    break;
                }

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
            }
            LogMessage("Finished SteamDefaultId Search");
        }
    }
}
