/*
 * Detects games by checking, for each master-list game, whether any of its expanded default
 * folders exists on a local drive. Scan walks MasterGameListDictionary and skips games that
 * CanSkipGame rejects, games without a default exe or folder, and Steam games. For each remaining
 * game it asks GameSignatureHelper for candidate folders on each drive, and records the first
 * existing folder on a drive through AddFoundGame, with settings copied from the master entry. A
 * failure listing drives leaves the drive list empty, and failures for a single drive are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{

    /// <summary>
    /// Higher priority, so this brute-force search runs before the launcher-specific strategies.
    /// </summary>
    [GameScanStrategyPriority(ScanPriority.Higher)]
    public class GameScannerStrategyDefaultExeSearch : GameScannerStrategyBase
    {
        public GameScannerStrategyDefaultExeSearch(IGameScannerStrategyDependencies dependencies)
            : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager,
                                    IGameScanListData gameScanListData,
                                    ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
                                    string userId)
        {
            LogMessage("Starting DefaultExe Search");

            // Start time for the duration logged at the end of Scan.
            var timeStart = DateTime.Now;

            List<string> localDrives;
            try
            {
                // If drive listing fails, the loop below does nothing and no default-folder
                // matches are found.
                localDrives = Dependencies.PathWrapper.GetLocalDrivesList();
            }
            catch (Exception e)
            {
                localDrives = new List<string>();
                LogMessage("Error getting drives: " + e.Message);
            }


            // Each master entry is checked against every drive, so the work grows with games times
            // drives.
            foreach (var mglGame in gameListAndSettingsManager.MasterGameListDictionary.Values)
            {
                LogMessage(" DefaultExe scanning ,mgl game:  " + mglGame.GameTitle);
                // Checked before each master game, so a game whose drives are already being
                // searched finishes before the scan stops.
                if (GetStopScanFlag())
                {
                    LogMessage(" DefaultExe scanning ,interrupt");
                    break;
                }

                // Checked once, before any drive is searched for this game.
                if (CanSkipGame(mglGame, gameScanListData.UserGameList, gameScanListData.FoundGames))
                {
                    LogMessage(" DefaultExe scanning ,already exist & skip");
                    continue;
                }

                // Both a default exe and an arch-independent default folder are needed to build
                // candidate folders.
                if (string.IsNullOrEmpty(mglGame.DefaultExe) || string.IsNullOrEmpty(Dependencies.GameSignatureHelper.GetDefaultFolderArchIndependent(mglGame)))
                {
                    LogMessage(" DefaultExe scanning ,DefaultExe or DefaultFolder is null ,skip ");
                    continue;
                }
                // Steam games are left to other strategies and never matched by default folder.
                if (mglGame.SourceEx == GameSignature.GameSourceEx.STEAM)
                {
                    LogMessage(" DefaultExe scanning ,steam game ,skip ");
                    continue;
                }

                foreach (var drive in localDrives)
                {
                    try
                    {
                        // Any exception here or in the folder loop is swallowed, and the next
                        // drive is tried.
                        var possibleFolders = Dependencies.GameSignatureHelper.GetMultipleExpandedDefaultFolderExe(mglGame, drive);

                        foreach (var possibleFolder in possibleFolders)
                        {
                            var folderToCheck = possibleFolder;

                            // Folders under "Application Support" are prefixed with the user's
                            // "Library" path; if that lookup throws, the folder is checked
                            // unchanged.
                            if (folderToCheck.Contains("Application Support"))
                            {
                                try
                                {
                                    var dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");
                                    // No separator is inserted, so this relies on the folder
                                    // starting with one; e.g. "/Application Support/Foo" becomes
                                    // "<home>/Library/Application Support/Foo".
                                    folderToCheck = string.Format("{0}{1}", dirPath, folderToCheck);
                                }
                                catch (Exception) { }

                                LogMessage(" DefaultExe scanning ,Support Path ==" + folderToCheck);
                            }
                            if (Dependencies.PathWrapper.DirectoryExists(folderToCheck))
                            {
                                LogMessage(" DefaultExe scanning ,App Path ==" + folderToCheck);
                                var gsToAdd = new GameSignature();
                                gsToAdd.CopyGameSignatureSettings(mglGame);

                                // The folder, not an exe, is registered as the path, and the first
                                // existing folder ends the search for this drive only, so the same
                                // game may be added again from another drive.
                                AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, folderToCheck, gsToAdd, GameSignature.DetectMethod.EXE_PATH_AUTODETECT);

                                break;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            LogMessage("Finished DefaultExe Search");

            // Duration is measured with local DateTime.Now on both ends.
            var timeEnd = DateTime.Now;
            LogMessage($"Scan duration: It took {timeEnd.Subtract(timeStart).TotalSeconds} seconds to do DefaultExe Search");
        }
    }
}
