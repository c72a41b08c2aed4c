/*
 * Registers applications reported by the MacAppGamesReader dependency as Mac-platform games. Each
 * entry guid is derived from source and app name. When the master list already holds that guid
 * under a different store, the guid is rebuilt with that store. GameGUID is set to Guid.Empty.
 * Signatures that CanSkipGame does not filter get overlay defaults and the machine id, and are
 * added with the MAC_APP_STORE detect method. The constructor loads a set of executable paths from
 * blacklist.xml in the assembly's resource folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.Normal)]
    public class GameScannerStrategyMacAppliaction : GameScannerStrategyBase
    {
        /// <summary>
        /// Filled once by the constructor. It is never null afterwards, because both the success
        /// path and the catch in ReadBlackList assign a set.
        /// </summary>
        private HashSet<string> blackListedExes;

        public GameScannerStrategyMacAppliaction(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
            ReadBlackList();
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<System.Threading.Tasks.Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting Mac AppStore Search");
            DateTime scanTimeStart = DateTime.Now;

            List<MacAppGame> macAppGames = Dependencies.MacAppGamesReader.GetInstalledGames();

            foreach (MacAppGame macAppGame in macAppGames)
            {
                if (GetStopScanFlag())
                {
                    break;
                }
                
                GameSignature GameSignature = new GameSignature();

                // The app name keys the guid. A master entry under another store redirects it to
                // the guid that store would give the same name.
                Guid EntryGuid = CreateEntryGuid(GameSignature.GameSourceEx.MAC_APP_STORE, macAppGame.AppName);
                if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(EntryGuid, out GameSignature oldSource))
                {
                    if (oldSource.SourceEx != GameSignature.GameSourceEx.MAC_APP_STORE)
                    {
                        EntryGuid = CreateEntryGuid(oldSource.SourceEx, macAppGame.AppName);
                    }
                }

                GameSignature.EntryGUID = EntryGuid;
                GameSignature.GameGUID = Guid.Empty;
                GameSignature.DisplayName = macAppGame.AppName;
                // LaunchExe holds the reader's InstallLocation, and that same value is the path
                // AddFoundGame receives.
                GameSignature.LaunchExe = macAppGame.InstallLocation;
                GameSignature.GameInfo = macAppGame.GameInfo;
                GameSignature.SourceEx = GameSignature.GameSourceEx.MAC_APP_STORE;
                GameSignature.PlatForm = GameSignature.GamePlatform.MAC;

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
                        GameSignature.DetectMethod.MAC_APP_STORE);
                }
            }

            macAppGames?.Clear();
            macAppGames = null;

            LogMessage("Finished Mac AppStore Search");
            DateTime scanTimeEnd = DateTime.Now;
            LogMessage($"Scan duration: It took {scanTimeEnd.Subtract(scanTimeStart).TotalSeconds} seconds to do Mac AppStore Search");
        }

        /// <summary>
        /// Loading never throws. A null deserialization result or any exception leaves an empty
        /// set.
        /// </summary>
        private void ReadBlackList()
        {
            try
            {
                string blackListFile = Path.Combine(GMSUtil.GetExecutingAssemblyResources(), "blacklist.xml");
                HashSet<string> paths = Dependencies.Serializers.XmlSerializer.DeserializePath<HashSet<string>>(blackListFile, false);

                if (paths != null)
                {
                    // The loaded copy compares with current-culture case-insensitivity, so two
                    // paths that differ only in letter case become one entry. The empty fallback
                    // sets use the default case-sensitive comparer.
                    blackListedExes = new HashSet<string>(paths, StringComparer.CurrentCultureIgnoreCase);
                }
                else
                {
                    blackListedExes = new HashSet<string>();
                }
            }
            catch (Exception)
            {
                blackListedExes = new HashSet<string>();
            }
        }
    }
}
