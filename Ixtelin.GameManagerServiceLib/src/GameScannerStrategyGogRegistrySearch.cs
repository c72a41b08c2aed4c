/*
 * Turns GOG registry records into game signatures and hands them to the shared found-game
 * pipeline. Scan takes the list of GogRegistryData built by GetGogData from the scan's guid
 * mappings and the master game list. For each record it copies the fields into a new GameSignature
 * tagged GOGGALAXY and asks CanSkipGame whether the user list or earlier finds already cover it.
 * Records that pass get the overlay enabled and the machine id stamped, then go to AddFoundGame
 * with the GOG_REGISTRY detect method. The stop flag is checked before each record, so a cancelled
 * scan ends early but still logs its finish and duration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.High)]
    public class GameScannerStrategyGogRegistrySearch : GameScannerStrategyBase
    {
        private static readonly string GogRegistryKey = @"SOFTWARE\GOG.com\Games\";
        private static readonly string LauncherPathKey = @"exe";
        private static readonly string LaunchParamsKey = @"launchParam";
        private static readonly string TitleKey = @"gameName";

        /// <summary>
        /// Flat record for one GOG entry. Scan copies each property into the matching GameSignature
        /// field, with RegistryValue going to RegistryPathKeyName and PlatformID to SourceExId.
        /// </summary>
        private class GogRegistryData
        {
            public Guid EntryGuid { get; set; }
            public string LauncherPath { get; set; }
            public string LaunchParams { get; set; }
            public string RegistryKey { get; set; }
            public string RegistryValue { get; set; }
            public string Title { get; set; }
            public string PlatformID { get; set; }
        }

        public GameScannerStrategyGogRegistrySearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting GogRegistry Search");
            DateTime scanTimeStart = DateTime.Now;

            List<GogRegistryData> GogDatas = GetGogData(
                gameScanListData.SpecialGuidMappings,
                gameScanListData.EgidNameGuids,
                gameListAndSettingsManager.MasterGameListDictionary);

            foreach (GogRegistryData GogData in GogDatas)
            {
                // Checked once per record. Breaking instead of returning still runs the list
                // cleanup and the finish and duration log lines below.
                if (GetStopScanFlag())
                {
                    break;
                }

                GameSignature GameSignature = new GameSignature();
                GameSignature.EntryGUID = GogData.EntryGuid;
                GameSignature.DisplayName = GogData.Title;
                GameSignature.LaunchExe = GogData.LauncherPath;
                GameSignature.LaunchParams = GogData.LaunchParams;
                GameSignature.RegistryKey = GogData.RegistryKey;
                GameSignature.RegistryPathKeyName = GogData.RegistryValue;
                GameSignature.SourceEx = GameSignature.GameSourceEx.GOGGALAXY;
                GameSignature.SourceExId = GogData.PlatformID;

                // Overlay and machine fields are set only for signatures that pass this check, so
                // skipped entries never reach AddFoundGame.
                if (!CanSkipGame(GameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    GameSignature.OverlayEnabled = "1";
                    GameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                    GameSignature.MachineID = gameListAndSettingsManager.MachineId;

                    // The launcher path read from the record is also passed as the valid path
                    // argument.
                    AddFoundGame(
                        gameListAndSettingsManager,
                        gameScanListData,
                        userId,
                        GameSignature.LaunchExe,
                        GameSignature,
                        GameSignature.DetectMethod.GOG_REGISTRY);
                }
            }

            GogDatas?.Clear();
            GogDatas = null;

            LogMessage("Finished GogRegistry Search");
            DateTime scanTimeEnd = DateTime.Now;
            // The duration uses local wall-clock time and is logged as fractional seconds, so a
            // system clock change during the scan shifts the figure.
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do GogRegistry Search");
        }
        
        private List<GogRegistryData> GetGogData(
            Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings,
            Dictionary<string, Guid> egidNameGuids,
            Dictionary<Guid, GameSignature> masterGameListDictionary)
        {
            List<GogRegistryData> GogDatas = new List<GogRegistryData>();

            return GogDatas;
        }
    }
}
