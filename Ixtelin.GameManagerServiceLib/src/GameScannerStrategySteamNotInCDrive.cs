/*
 * Finds STEAM games from the master list by rebuilding each one's install path under the detected
 * SteamPath instead of using its recorded default folder. For each candidate it keeps the part of
 * DefaultFolder from the separator before "steamapps" onward, and asks the signature helper for
 * the adjusted path with DefaultExe. When that file exists, it records a copied signature. The
 * stop flag ends the loop early, and per-game errors are logged and skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

// ReSharper disable once CheckNamespace
namespace Ixtelin.GameManagerServiceLib
{
    [ExcludeGameScanningStrategy]
    [GameScanStrategyPriority(ScanPriority.Lowest)]
    public class GameScannerStrategySteamNotInCDrive : GameScannerStrategySteamBase
    {
        public GameScannerStrategySteamNotInCDrive(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamNotInCDrive Search");
            var scanStartTime = DateTime.Now;

            DetectSteamPath();

            // Without a detected, existing SteamPath, the scan returns before logging its finish
            // or duration.
            if (string.IsNullOrEmpty(this.SteamPath) || !Directory.Exists(this.SteamPath))
                return;

            foreach (var gameSig in gameListAndSettingsManager.MasterGameListDictionary.Values)
            {
                if (GetStopScanFlag())
                    break;

                // Entries already handled according to CanSkipGame, entries from another source,
                // and entries lacking an exe or folder are passed over.
                if (CanSkipGame(gameSig, gameScanListData.UserGameList, gameScanListData.FoundGames) ||
                    gameSig.SourceEx != GameSignature.GameSourceEx.STEAM ||
                    String.IsNullOrEmpty(gameSig.DefaultExe) ||
                    String.IsNullOrEmpty(gameSig.DefaultFolder))
                    continue;

                try
                {
                    // check to see if it's actually in the location that "steamapps" says it is
                    int steamAppsIndex = gameSig.DefaultFolder.ToUpper().IndexOf("STEAMAPPS");
                    if (steamAppsIndex != -1)
                    {
                        // Remove keeps the separator just before "steamapps". For "C:\Program
                        // Files\Steam\steamapps\common\Game" the index is 23, so 22 characters are
                        // removed and "\steamapps\common\Game" remains.
                        string path = Dependencies.GameSignatureHelper.GetAdjustedVariablePath(this.SteamPath, gameSig.DefaultFolder.Remove(0, steamAppsIndex - 1), gameSig.DefaultExe);
                        if (File.Exists(path))
                        {
                            // The found entry is a new GameSignature filled by
                            // CopyGameSignatureSettings from the master entry, not the master
                            // entry object itself.
                            GameSignature newGameSig = new GameSignature();
                            newGameSig.CopyGameSignatureSettings(gameSig);
                            AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, path, newGameSig, GameSignature.DetectMethod.STEAM_NOT_IN_C);
                        }
                    }
                }
                catch (Exception e)
                {
                    // One failing game is logged with its display name, and the loop continues
                    // with the next.
                    LogMessage("Error finding game using SteamNoInCDrive (" + gameSig.DisplayName + "): " + e.Message);
                }
            }

            LogMessage("Finished SteamNotInCDrive Search");
            var scanStopTime = DateTime.Now;
            LogMessage($"Scan duration: It took {scanStopTime.Subtract(scanStartTime).TotalSeconds} seconds to do SteamNotInCDrive Search");
        }
    }
}
