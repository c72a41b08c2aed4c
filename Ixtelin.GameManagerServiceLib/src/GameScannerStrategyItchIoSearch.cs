/*
 * Registers installed itch.io games reported by the ItchIoGamesDataReader dependency. For each
 * game, Scan derives an entry guid from source and title. If the master list already holds that
 * guid under another source, the guid is rebuilt with that other source. The GameGuid special
 * mapping then fixes the guid per itch.io id, so every later record with the same id reuses the
 * first guid stored. The signature is filled, filtered by CanSkipGame and passed to AddFoundGame
 * as ITCHIO_DB.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.Normal)]
    public class GameScannerStrategyItchIoSearch : GameScannerStrategyBase
    {
        public GameScannerStrategyItchIoSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting Itch.io Search");
            DateTime scanTimeStart = DateTime.Now;

            List<ItchIoGameData> ItchIoGames = Dependencies.ItchIoGamesDataReader.GetInstalledGames();

            foreach (ItchIoGameData ItchIoGameData in ItchIoGames)
            {
                if (GetStopScanFlag())
                {
                    break;
                }

                GameSignature GameSignature = new GameSignature();

                Guid EntryGuid = CreateEntryGuid(GameSignature.GameSourceEx.ITCHIO, ItchIoGameData.Title);
                // When the master list has this guid but with a different SourceEx, the guid is
                // recomputed from that source and the same title, so the entry lines up with the
                // existing master record.
                if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(EntryGuid, out GameSignature oldSource))
                {
                    if (oldSource.SourceEx != GameSignature.GameSourceEx.ITCHIO)
                    {
                        EntryGuid = CreateEntryGuid(oldSource.SourceEx, ItchIoGameData.Title);
                    }
                }

                // GetOrAdd returns the guid already stored for this id and discards the freshly
                // computed one; only the first sighting of an id stores a value. The GameGuid key
                // must be present, because the dictionary indexer throws otherwise.
                EntryGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.GameGuid].GetOrAdd(ItchIoGameData.Id, EntryGuid);

                GameSignature.EntryGUID = EntryGuid;
                // Guid.Parse throws FormatException when the id is not in guid form. That
                // exception leaves Scan and ends the loop.
                GameSignature.GameGUID = Guid.Parse(ItchIoGameData.Id);
                GameSignature.DisplayName = ItchIoGameData.Title;
                GameSignature.LaunchExe = ItchIoGameData.FilePath;
                GameSignature.SourceEx = GameSignature.GameSourceEx.ITCHIO;

                if (!CanSkipGame(GameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    GameSignature.OverlayEnabled = "1";
                    GameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                    GameSignature.MachineID = gameListAndSettingsManager.MachineId;

                    AddFoundGame(
                        gameListAndSettingsManager,
                        gameScanListData,
                        userId,
                        GameSignature.LaunchExe,
                        GameSignature,
                        GameSignature.DetectMethod.ITCHIO_DB);
                }
            }

            ItchIoGames?.Clear();
            ItchIoGames = null;

            LogMessage("Finished Itch.io Search");
            DateTime scanTimeEnd = DateTime.Now;
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do Itch.io Search");
        }
    }
}
