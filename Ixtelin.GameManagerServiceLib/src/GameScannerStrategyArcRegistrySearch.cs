/*
 * Turns entries gathered by GetArcData into ARC-sourced GameSignature records and hands each one
 * to the shared AddFoundGame pipeline of GameScannerStrategyBase. Scan asks GetArcData for the
 * entries and maps each one to a signature. It skips entries already found or already in the
 * user's list, marks the rest overlay-enabled and registers them with detection method
 * ARC_REGISTRY. The base class's stop flag is read before each entry, so a StopScan call from
 * another thread ends the loop between entries.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.High)]
    public class GameScannerStrategyArcRegistrySearch : GameScannerStrategyBase
    {
        private static readonly string ArcRegistryKey = @"SOFTWARE\Perfect World Entertainment\Core\";
        private static readonly string ClientKey = @"CLIENT_PATH";
        private static readonly string InstallPathKey = @"INSTALL_PATH";
        private static readonly string LauncherKey = @"LAUNCHER_PATH";
        private static readonly string PatcherKey = @"PATCHER_PATH";



        /// <summary>
        /// Only passes the dependencies on; the base constructor also creates the lock that guards
        /// the stop flag.
        /// </summary>
        public GameScannerStrategyArcRegistrySearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameScanListData gameScanListData,
            ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks,
            string userId)
        {
            LogMessage($@"Starting ArcRegistry Search");

            // The entries are built once before the loop, so a stop request takes effect only
            // between entries, not during this lookup.
            List<ArcRegistryData> arcDataList = this.GetArcData(gameScanListData.SpecialGuidMappings, gameScanListData.EgidNameGuids, gameListAndSettingsManager.MasterGameListDictionary);
            foreach (var arcData in arcDataList)
            {
                // Entries already handed to AddFoundGame stay registered when the loop breaks
                // here.
                if (this.GetStopScanFlag())
                    break;
                var gameSignature = new GameSignature();
                gameSignature.EntryGUID = arcData.EntryGuid;
                gameSignature.DisplayName = arcData.Title;
                // The client path becomes LaunchExe and is also passed as validPath below, so
                // AddFoundGame canonicalizes it and extracts the icon from it.
                gameSignature.LaunchExe = arcData.ClientPath;
                gameSignature.LaunchHelper = arcData.LauncherPath;
                gameSignature.RegistryKey = arcData.RegistryKey;
                gameSignature.RegistryPathKeyName = arcData.RegistryValue;
                gameSignature.SourceEx = GameSignature.GameSourceEx.ARC;

                // The skip check compares only EntryGUID, so it runs on the bare mapped signature
                // before the overlay and machine fields are set.
                if (this.CanSkipGame(gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                    continue;
                // Overlay defaults on for ARC games; if the master game list holds this EntryGUID,
                // AddFoundGame overwrites both overlay fields with the list's values.
                gameSignature.OverlayEnabled = "1";
                gameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                gameSignature.MachineID = gameListAndSettingsManager.MachineId;

                this.AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, gameSignature.LaunchExe, gameSignature, GameSignature.DetectMethod.ARC_REGISTRY);
            }

            if (arcDataList != null)
            {
                arcDataList.Clear(); arcDataList = null;
            }
            LogMessage($@"Finished ArcRegistry Search");
        }

        private List<ArcRegistryData> GetArcData(
            Dictionary<GameScanGuidMapping,
                ConcurrentDictionary<string, Guid>> specialGuidMappings,
            Dictionary<string, Guid> egidNameGuids,
            Dictionary<Guid, GameSignature> masterGameListDictionary)
        {
            var result = new List<ArcRegistryData>();

            return result;
        }

        /// <summary>
        /// Per-entry record read by Scan; RegistryKey and RegistryValue become the signature's
        /// RegistryKey and RegistryPathKeyName, while InstallPath is not copied into the signature.
        /// </summary>
        private class ArcRegistryData
        {
            public string ClientPath { get; set; }

            public Guid EntryGuid { get; set; }

            public string InstallPath { get; set; }

            public string LauncherPath { get; set; }

            public string RegistryKey { get; set; }

            public string RegistryValue { get; set; }

            public string Title { get; set; }
        }
    }
}
