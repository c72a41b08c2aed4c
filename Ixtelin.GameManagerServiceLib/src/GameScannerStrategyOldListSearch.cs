using System;
using System.Collections.Concurrent;
using System.Collections.Generic;


using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Excluded from automatic strategy discovery, so it runs only when invoked directly.
    /// </summary>
    [ExcludeGameScanningStrategy]
    public class GameScannerStrategyOldListSearch : GameScannerStrategyBase
    {
        public GameScannerStrategyOldListSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        /// <summary>
        /// This strategy looks at all the games that have originally appeared in the 'Installed Games' list of the application. In this scan, if the 'LauchExe' path is an
        /// exact match to the file system then said game is marked ready to launch. This scan should be the fastest.
        /// </summary>
        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting OldList Search");
            DateTime scanTimeStart = DateTime.Now;

            // Old local entries come first, then the user's list; duplicates between them are
            // removed by CanSkipGame once the first copy is found.
            List<GameSignature> LocalGameSignatureEntires = new List<GameSignature>(gameScanListData.OldLocalGameList.Values);
            LocalGameSignatureEntires.AddRange(gameScanListData.UserGameList.Values);

            foreach (GameSignature gameSignature in LocalGameSignatureEntires)
            {
                if (GetStopScanFlag())
                {
                    break;
                }

                if (CanSkipGame(gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    continue;
                }

                // Only an exact existing LaunchExe counts; moved or renamed installs are left to
                // other strategies.
                if (Dependencies.PathWrapper.FileExists(gameSignature.LaunchExe))
                {
                    AddFoundGame(
                        gameListAndSettingsManager,
                        gameScanListData,
                        userId,
                        gameSignature.LaunchExe,
                        gameSignature,
                        GameSignature.DetectMethod.PREVIOUS_RESULT);
                }
            }

            LocalGameSignatureEntires?.Clear();
            LocalGameSignatureEntires = null;
            LogMessage("Finished OldList Search");
            DateTime scanTimeEnd = DateTime.Now;
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do OldList Search");
        }
    }
}
