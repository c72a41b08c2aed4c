/*
 * Turns EA entries taken from the registry into Origin-sourced game signatures and reports each
 * one as found. Scan gets the entries from GetEAData, which receives the scan list's special GUID
 * mappings, its EGID name GUIDs and the master game list. For each entry it builds a
 * GameSignature, drops it if CanSkipGame says so, fills the overlay and machine fields, and hands
 * it to AddFoundGame tagged with the EA_REGISTRY detection method. The loop honours the shared
 * stop flag, and the run is bracketed by start, finish and duration log messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Marks this strategy with the Normal scan priority.
    /// </summary>
    [GameScanStrategyPriority( ScanPriority.Normal )]
    public class GameScannerStrategyEARegistrySearch : GameScannerStrategyBase
    {
        public GameScannerStrategyEARegistrySearch( IGameScannerStrategyDependencies dependencies )
            : base( dependencies )
        {

        }

        public override void Scan( IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId )
        {
            this.LogMessage( "Starting EARegistry Search" );

            DateTime scanStart = DateTime.Now;

            List<EARegistryData> eaDataList = GetEAData( gameScanListData.SpecialGuidMappings, gameScanListData.EgidNameGuids, gameListAndSettingsManager.MasterGameListDictionary );
            foreach ( EARegistryData data in eaDataList )
            {
                // Checked once per entry before any work is done on it, so a stop request ends the
                // loop; games already passed to AddFoundGame stay added.
                if ( this.GetStopScanFlag() )
                {
                    break;
                }

                // The entry's install path becomes the launch executable and its registry value
                // becomes RegistryPathKeyName; every game from this search is tagged ORIGIN.
                GameSignature init = new GameSignature
                {
                    EntryGUID = data.EntryGuid,
                    GameGUID = data.GameGuid,
                    DisplayName = data.Title,
                    LaunchExe = data.InstallPath,
                    RegistryKey = data.RegistryKey,
                    RegistryPathKeyName = data.RegistryValue,
                    SourceEx = GameSignature.GameSourceEx.ORIGIN
                };

                // The skip test runs before the overlay and machine fields are set, so those
                // fields are filled only for games that will be added.
                if ( CanSkipGame( init, gameScanListData.UserGameList, gameScanListData.FoundGames ) )
                {
                    continue;
                }

                init.OverlayEnabled = "1";
                init.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                init.MachineID = gameListAndSettingsManager.MachineId;

                // The launch path is also passed as its own argument, here the same value as
                // init.LaunchExe.
                AddFoundGame( gameListAndSettingsManager, gameScanListData, userId, init.LaunchExe, init, GameSignature.DetectMethod.EA_REGISTRY );
            }

            // Empties and drops the entry list once the loop ends, including after a stop request.
            eaDataList?.Clear();
            eaDataList = null;

            this.LogMessage( "Finished EARegistry Search" );

            DateTime scanEnd = DateTime.Now;
            // The duration uses local wall-clock time from DateTime.Now and is logged as
            // fractional seconds, for example 1.25.
            this.LogMessage( $"Scan duration: It took {scanEnd.Subtract( scanStart ).TotalSeconds} seconds to do EARegistry Search" );
        }

        private List<EARegistryData> GetEAData( Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<string, Guid> egidNameGuids, Dictionary<Guid, GameSignature> masterGameListDictionary )
        {
            return new List<EARegistryData>();
        }

        private List<RegistryGroupData> GetEaRegistryGroupDatas()
        {
            return null;
        }

        private static readonly string BioWareRegistryKey = "SOFTWARE\\BioWare\\";
        private static readonly string CrytekRegistryKey = "SOFTWARE\\Crytek\\";
        private static readonly string EARegistryKey = "SOFTWARE\\EA Games\\";
        private static readonly string EASportsRegistryKey = "SOFTWARE\\EA Sports\\";
        private static readonly string GuidKey = "Product GUID";
        private static readonly string LauncherKey = "DisplayIcon";
        private static readonly string MaxisRegistryKey = "SOFTWARE\\Maxis\\";
        private static readonly string OriginRegistryKey = "SOFTWARE\\Origin\\";
        private static readonly string PopCapGamesRegistryKey = "SOFTWARE\\PopCap Games\\";
        private static readonly string PopCapRegistryKey = "SOFTWARE\\PopCap\\";
        private static readonly string RespawnRegistryKey = "SOFTWARE\\Respawn\\";
        private static readonly string SimsRegistryKey = "SOFTWARE\\Sims\\";
        private static readonly string OriginSysRegistryKey = "SOFTWARE\\Origin Systems\\";
        private static readonly string CccpRegistryKey = "SOFTWARE\\CCCP\\";
        private static readonly string BullfrogRegistryKey = "SOFTWARE\\Bullfrog Productions\\";
        private static readonly string TitleKey = "DisplayName";
        private static readonly string UninstallRegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        /// <summary>
        /// One registry-derived game entry in the shape Scan consumes: EntryGuid and GameGuid
        /// become EntryGUID and GameGUID, Title becomes the display name, InstallPath the launch
        /// executable, and RegistryKey and RegistryValue the registry key and key name.
        /// </summary>
        private class EARegistryData
        {
            public Guid EntryGuid { get; set; }

            public Guid GameGuid { get; set; }

            public string InstallPath { get; set; }

            public string RegistryKey { get; set; }

            public string RegistryValue { get; set; }

            public string Title { get; set; }
        }
    }
}
