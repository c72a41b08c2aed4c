using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;


using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [ExcludeGameScanningStrategy]
    [GameScanStrategyPriority(ScanPriority.Lowest)]
    public class GameScannerStrategySteamDynamicSearch : GameScannerStrategySteamBase
    {
        public GameScannerStrategySteamDynamicSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamDynamic Search");
            DateTime scanTimeStart = DateTime.Now;

            DetectSteamPath();
            if (string.IsNullOrEmpty(SteamPath) || !Directory.Exists(SteamPath))
            {
                return;
            }

            foreach (SteamGameInfo steamGameInfo in GameSteamInfo())
            {
                if (GetStopScanFlag())
                {
                    break;
                }

                GameSignature gameSignature = new GameSignature()
                {
                    DisplayName = steamGameInfo.DisplayName,
                    DisplayIconPath = steamGameInfo.IconPath,
                    SourceExId = steamGameInfo.SteamId,
                    Manufacturer = steamGameInfo.Publisher
                };

                // Both marks are removed whenever either one appears. A null or empty name is left
                // as it is.
                if (!string.IsNullOrEmpty(gameSignature.DisplayName))
                {
                    if (gameSignature.DisplayName.Contains(GameScannerUtilities.CopyrightString)
                        || gameSignature.DisplayName.Contains(GameScannerUtilities.TrademarkString))
                        gameSignature.DisplayName = gameSignature.DisplayName.Replace(GameScannerUtilities.CopyrightString, string.Empty).Replace(GameScannerUtilities.TrademarkString, string.Empty);
                }

                // The random guid survives only when the Steam id appears in neither the SteamId
                // mapping nor the Egid table.
                Guid EntryGuid = Guid.NewGuid();
                if (gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].ContainsKey(gameSignature.SourceExId))
                {
                    EntryGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].GetOrAdd(gameSignature.SourceExId, EntryGuid);
                }
                else if (gameScanListData.EgidSteamIdGuids.ContainsKey(gameSignature.SourceExId) && gameScanListData.EgidSteamIdGuids[gameSignature.SourceExId].Any())
                {
                    GuidAndGameTitle guidAndGameTitle;

                    try
                    {
                        guidAndGameTitle = gameScanListData.EgidSteamIdGuids[gameSignature.SourceExId].FirstOrDefault(g => gameSignature.DisplayName.Trim().Equals(g.GameTitle.Trim(), StringComparison.CurrentCultureIgnoreCase));
                    }
                    catch (Exception)
                    {
                        guidAndGameTitle = null;
                    }

                    EntryGuid = guidAndGameTitle?.EntryGuid ?? gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].GetOrAdd(gameSignature.SourceExId, EntryGuid);

                }

                gameSignature.EntryGUID = EntryGuid;

                // CanSkipGame sees the signature with its guid settled, before any launch path,
                // icon or source is added.
                if (CanSkipGame(gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    continue;
                }

                // The previous entry's launch path and icon overwrite the icon taken from the
                // Steam record, even when those values are null or empty.
                if (gameScanListData.OldLocalGameList.TryGetValue(gameSignature.EntryGUID, out GameSignature oldSignatureEntry))
                {
                    gameSignature.LaunchExe = oldSignatureEntry.LaunchExe;
                    gameSignature.DisplayIconPath = oldSignatureEntry.DisplayIconPath;
                }

                // SourceEx must be STEAM before AddFoundGame, because the Steam override enriches
                // only signatures with that source.
                gameSignature.MachineID = gameListAndSettingsManager.MachineId;
                gameSignature.OverlayEnabled = "1";
                gameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                gameSignature.SourceEx = GameSignature.GameSourceEx.STEAM;

                // Otherwise the master entry's DefaultExe is searched for in the install folder;
                // the search is skipped if that folder is missing.
                if (string.IsNullOrEmpty(gameSignature.LaunchExe) && gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(EntryGuid, out GameSignature oldSource))
                {
                    if (!string.IsNullOrEmpty(oldSource.DefaultExe) && !string.IsNullOrEmpty(steamGameInfo.InstallLocation) && Directory.Exists(steamGameInfo.InstallLocation))
                    {
                        // EnumerateFiles treats DefaultExe as a search pattern in the top folder
                        // only, so wildcards match but subfolders are not searched. The first
                        // match is used.
                        string exePath = Directory.EnumerateFiles(steamGameInfo.InstallLocation, oldSource.DefaultExe).FirstOrDefault();
                        if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
                        {
                            gameSignature.LaunchExe = exePath;
                        }
                    }
                }

                // LaunchExe may still be empty here, and it is passed as the valid path anyway.
                // When a Steam id is present, the override then sets the guid from the SteamId
                // mapping or from the id itself.
                AddFoundGame(
                    gameListAndSettingsManager,
                    gameScanListData,
                    userId,
                    gameSignature.LaunchExe,
                    gameSignature,
                    GameSignature.DetectMethod.STEAM_DYNAMIC);
            }

            LogMessage("Finished SteamDynamic Search");
            DateTime scanTimeEnd = DateTime.Now;
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do SteamDynamic Search");
        }
    }
}
