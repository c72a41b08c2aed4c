/*
 * Turns each game reported by TwitchGamesDataReader into a TWITCH signature and adds those not
 * already handled to the found list. The entry id is first derived from the title. If an existing
 * master-list entry with that id has a different source, the id is derived again with that source.
 * It is then pinned per game id through the shared GameGuid mapping, so repeated reports of one id
 * reuse the first id assigned. The stop flag ends the loop early.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

// ReSharper disable once CheckNamespace
namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.Normal)]
    public class GameScannerStrategyTwitchSearch : GameScannerStrategyBase
    {
        public GameScannerStrategyTwitchSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting Twitch Search");
            var scanStartTime = DateTime.Now;

            var twitchGames = Dependencies.TwitchGamesDataReader.GetInstalledGames();
            
            foreach (var twitchGame in twitchGames)
            {
                if (GetStopScanFlag())
                    break;

                var twitchEntry = new GameSignature();

                var entryId = CreateEntryGuid(GameSignature.GameSourceEx.TWITCH, twitchGame.Title);
                // Example: if the TWITCH-derived id for a title already belongs to a STEAM entry
                // in the master list, the id is recomputed with STEAM as the source.
                if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(entryId, out GameSignature existingGameSig) &&
                    existingGameSig.SourceEx != GameSignature.GameSourceEx.TWITCH)
                {
                    entryId = CreateEntryGuid(existingGameSig.SourceEx, twitchGame.Title);
                }

                // GetOrAdd makes the first id stored for this game id win over the one just
                // derived.
                entryId = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.GameGuid].GetOrAdd(twitchGame.Id, entryId);

                twitchEntry.EntryGUID       = entryId;
                // Id must be GUID text, since Guid.Parse throws on anything else.
                twitchEntry.GameGUID        = Guid.Parse(twitchGame.Id);
                twitchEntry.DisplayName     = twitchGame.Title;
                twitchEntry.LaunchExe       = twitchGame.FilePath;
                twitchEntry.LaunchUrl       = twitchGame.GetLaunchUrl();
                twitchEntry.RegistryKey     = twitchGame.RegistryKey;
                twitchEntry.RegistryPathKeyName = twitchGame.RegistryValue;
                twitchEntry.SourceEx        = GameSignature.GameSourceEx.TWITCH;

                if (!CanSkipGame(twitchEntry, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    // settings just in case
                    twitchEntry.OverlayEnabled = "1";
                    twitchEntry.OverlayDefault = GameSignature.OverlayDefaultSetting.WINDOWED;
                    // MachineID is copied from the manager just before the entry is added.
                    twitchEntry.MachineID = gameListAndSettingsManager.MachineId;
                    AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, twitchEntry.LaunchExe, twitchEntry, GameSignature.DetectMethod.TWITCH_DB);
                }
            }
            // The reader's list is cleared and released once every game has been processed or the
            // stop flag has ended the loop.
            twitchGames?.Clear();
            twitchGames = null;

            LogMessage("Finished Twitch Search");
            var scanStopTime = DateTime.Now;
            LogMessage($"Scan duration: It took {scanStopTime.Subtract(scanStartTime).TotalSeconds} seconds to do Twitch Search");
        }
    }
}
