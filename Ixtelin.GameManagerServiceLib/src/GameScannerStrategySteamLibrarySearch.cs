/*
 * Finds Steam games that are installed, using the app manifests in each Steam library folder, and
 * records them as found games for one user. The first pass reads every installed manifest and
 * builds a GameSignature. It resolves the entry GUID through the shared SteamId and LaunchExe
 * mappings in gameScanListData, then fills in the launch path from the old local list, an .app
 * folder, or locally stored app info. Apps missing from the local store are held back and fetched
 * in one batch from the server. A second pass stores them and adds the games. Icon work that needs
 * file searches is queued in iconExtractionTasks as tasks that have not been started, and the stop
 * flag is checked between items in both passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// The attribute gives this strategy the lowest scan priority.
    /// </summary>
    [GameScanStrategyPriority(ScanPriority.Lowest)]
    public class GameScannerStrategySteamLibrarySearch : GameScannerStrategySteamBase
    {
        /// <summary>
        /// These app ids are skipped after the fixed 228980 check; the lookup is an exact,
        /// case-sensitive match on the app id string.
        /// </summary>
        private static HashSet<string> blacklistedSteamApps = new HashSet<string>() { "250820", "205790" };
        public GameScannerStrategySteamLibrarySearch(IGameScannerStrategyDependencies dependencies) : base(dependencies) { }
        #region Required implementations for GameScanner

        /// <summary>
        /// Runs ScanAsync on the thread pool and blocks the calling thread until it finishes; Wait
        /// rethrows any exception wrapped in an AggregateException.
        /// </summary>
        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            Task.Run(async () => { await this.ScanAsync(gameListAndSettingsManager, gameScanListData, iconExtractionTasks, userId); }).Wait();
        }

        /// <summary>
        /// The first pass handles each installed manifest and adds the games it can resolve at
        /// once. It defers apps with no local app info to appInfoFailList. Those are fetched
        /// together after the loops, then checked, stored and added in a second pass. Cleanup and
        /// the duration logs run even when the stop flag ends the loops early.
        /// </summary>
        public override async Task ScanAsync(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamLibrary Search");
            // Start time for the total duration log at the end, which includes the server
            // download.
            DateTime dtStart = DateTime.Now;
            // SteamPath is read right after this call, so detection must come first.
            DetectSteamPath();

            // Fetched once and reused for every local app-info icon and every display-path
            // extraction in both passes.
            string iconDirectory = gameListAndSettingsManager.GetIconFolder(userId);

            // Check to see if Steam is installed
            if (String.IsNullOrEmpty(SteamPath) || !Directory.Exists(SteamPath)) return;

            // Load all the library folders from Steam
            SteamLibraryFolders libraryFolders;
            try
            {
                // A failure here is logged and ends the scan with no games added.
                libraryFolders = Dependencies.SteamHelper.GetLibraryFolders(SteamPath);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is dropped.
                LogMessage(string.Format("Error getting SteamLibraryFolders: {0}", ex.Message));
                return;
            }

            // If there are no library folders; no games are installed
            if (libraryFolders == null)
            {
                // A null result means there are no library folders to search, so the scan stops
                // quietly.
                LogMessage("No SteamLibraryFolders");
                return;
            }

            // If the appinfo cannot be found in the local db extracted from steam, then the
            // game wont be added, so it will be added here
            List<Tuple<GameSignature, string>> appInfoFailList = new List<Tuple<GameSignature, string>>();

            // Get game manifests for each game we found
            var steamGameManifests = GetAppManifests(libraryFolders);

            // Iterate through each steamGameManifest we found
            foreach (var gameManifestTuple in steamGameManifests)
            {
                // Breaking here skips the remaining libraries, but the batch download and second
                // pass below still run; the second pass checks the flag again.
                if (GetStopScanFlag())
                    break;

                // Iterate through each gameManifest
                foreach (SteamAppManifest gameManifest in gameManifestTuple.Item2)
                {
                    // Checked per manifest so a stop request takes effect between games, not only
                    // between libraries.
                    if (GetStopScanFlag())
                        break;

                    // Manifests for apps that are not installed are ignored completely.
                    if (gameManifest.IsInstalled)
                    {
                        try
                        {
                            // Set to false only when reading the app info throws; otherwise the
                            // game can still be added.
                            bool canContinue = true;
                            // UserConfig may be absent, so the null-conditional gives null rather
                            // than throwing.
                            string userConfigGameId = gameManifest.UserConfig?.GameId;
                            string userConfigName = gameManifest.UserConfig?.Name;
                            // The manifest fields win, and the UserConfig values are used only
                            // when they are empty. Example: AppId "" with UserConfig.GameId "440"
                            // gives appId "440".
                            string appId = String.IsNullOrEmpty(gameManifest.AppId) ? userConfigGameId : gameManifest.AppId;
                            string name = String.IsNullOrEmpty(gameManifest.Name) ? userConfigName : gameManifest.Name;
                            // Blacklist
                            // Random Soundtracks- 228980
                            if (appId == "228980") continue;

                            await SteamCmdProcessor.IsSupportedSteamAppAGame(appId);

                            // Blacklisted ids are skipped before any disk access or GUID mapping,
                            // so they never enter the shared mappings.
                            if (blacklistedSteamApps.Contains(appId))
                            {
                                continue;
                            }

                            // The install folder is the library folder plus "common" plus the
                            // manifest's folder name, e.g. "<library>/common/SomeGame". A null
                            // InstallDirectory makes Path.Combine throw, which the catch for this
                            // manifest logs.
                            string installDirectory = Path.Combine(gameManifestTuple.Item1, "common", gameManifest.InstallDirectory);
                            // Games without a name or id, or whose folder is gone from disk, are
                            // skipped.
                            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(appId) || !Directory.Exists(installDirectory)) continue;

                            GameSignature gameSignature = new GameSignature()
                            {
                                DisplayName = name,
                                SourceExId = appId,
                                SourceEx = GameSignature.GameSourceEx.STEAM
                            };
                            // Size on disk is taken as reported in the manifest.
                            gameSignature.InstallSize = gameManifest.SizeOnDisk;

                            // remove special trademark marks from display name
                            gameSignature.DisplayName = RemoveSpecialMarkFromDisplayName(gameSignature.DisplayName);

                            // Returns the GUID already mapped to this Steam id, or a newly created
                            // one when the id is not mapped yet.
                            Guid newGuid = GetNewGuid(gameScanListData, gameSignature);
                            // GetOrAdd keeps an existing mapping. If another scanner mapped this
                            // id between the two calls, its GUID becomes the entry GUID and
                            // differs from newGuid. That difference drives the conflict handling
                            // further down.
                            Guid entryGuid = GetEntryGuid(gameScanListData, gameSignature, newGuid);
                            gameSignature.EntryGUID = entryGuid;

                            // Skip if this game was found by another means
                            if (CanSkipGame(gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames)) continue;

                            // See if the game exists in the old local game list, keep valid information
                            if (gameScanListData.OldLocalGameList.TryGetValue(gameSignature.EntryGUID, out var value))
                            {
                                // Values found earlier in the old list are kept, so a known launch
                                // path avoids the .app search and the app-info lookup.
                                gameSignature.LaunchExe = value.LaunchExe;
                                gameSignature.DisplayIconPath = value.DisplayIconPath;
                            }
                            // Every Steam game found here gets the overlay turned on by default.
                            gameSignature.MachineID = gameListAndSettingsManager.MachineId;
                            gameSignature.OverlayEnabled = "1";
                            gameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;

                            // Get validation information from the master list
                            bool isInMasterList = gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(entryGuid, out var foundGame);
                            // The master list supplies only registry details here; its DefaultExe
                            // decides whether the .app search below runs.
                            if (isInMasterList)
                            {
                                gameSignature.RegistryKey = foundGame.RegistryKey;
                                gameSignature.RegistryPathKeyName = foundGame.RegistryPathKeyName;
                            }

                            // If the LaunchExe could not be extracted from the oldLocalGameList, then try to find an .app folder in the install directory
                            if (String.IsNullOrEmpty(gameSignature.LaunchExe) && isInMasterList && !String.IsNullOrEmpty(foundGame.DefaultExe))
                            {
                                // The launch path comes from the install folder, not from the
                                // master list's DefaultExe. Any I/O error is logged and leaves
                                // LaunchExe empty, so the app-info path below gets a try.
                                try
                                {
                                    // instead of derived directly from mastergamelist, directly get .app dir from game install folder
                                    string masterGameLaunchExe = null;
                                    // The search is recursive, and the first .app directory
                                    // returned is used. An unreadable subfolder throws and aborts
                                    // the whole search.
                                    string[] folders = Directory.GetDirectories(installDirectory, "*.app", SearchOption.AllDirectories);
                                    if (folders != null && folders.Length > 0)
                                    {
                                        masterGameLaunchExe = folders[0];
                                    }
                                    else
                                    {
                                        // When there is no .app bundle, the install folder itself
                                        // becomes the launch path.
                                        masterGameLaunchExe = installDirectory;
                                    }
                                    if (!String.IsNullOrEmpty(masterGameLaunchExe))
                                    {
                                        gameSignature.LaunchExe = masterGameLaunchExe;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // The log message names both the install folder and the master
                                    // list's DefaultExe so the failing game can be identified.
                                    LogMessage(string.Format("Error getting launchExe ({0}, {1}): {2}", installDirectory, foundGame.DefaultExe, exc.Message));
                                }
                            }

                            // If the LaunchExe was still not extracted, get the LaunchExe from the steam api
                            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                            {
                                // Get steam app info from local dictionary that was generated from steam INF
                                SteamAppForDB steamAppInfo = await SteamCmdProcessor.GetSteamInfoFromSqlite(appId);
                                // No local app info: the signature and install folder are deferred
                                // to the batch server lookup, and the game is not added in this
                                // pass.
                                if (steamAppInfo == null)
                                {
                                    appInfoFailList.Add(new Tuple<GameSignature, string>(gameSignature, installDirectory));
                                    continue;
                                }

                                try
                                {
                                    bool retVal = false;
                                    // The returned icon result is ignored here; the signature's
                                    // DisplayIconPath is set only when extraction succeeds.
                                    ExtractIconFromAppInfo(steamAppInfo, iconDirectory, gameSignature);
                                    // With launch entries present, this writes LaunchExe and
                                    // LaunchParams onto the signature. With null or empty launch
                                    // data, LaunchExe stays empty and the check below skips the
                                    // game.
                                    var launchExeFound = IsLaunchExeExists(steamAppInfo, installDirectory, gameSignature);
                                    canContinue = launchExeFound || !retVal;
                                }
                                catch (Exception exc)
                                {
                                    // An exception while reading the app info keeps the game out
                                    // of the found list.
                                    canContinue = false;
                                    LogMessage(string.Format("Error extracting data from AppInfo ({0}): {1}", steamAppInfo, exc.Message));
                                }
                            }

                            // A game is added only with a non-empty launch path.
                            if (canContinue && !String.IsNullOrEmpty(gameSignature.LaunchExe))
                            {
                                // To bypass vst32 and vst64 miss-registered in the steam library for Maschine 2
                                if (Directory.Exists(gameSignature.LaunchExe)
                                    && Directory.GetFiles(gameSignature.LaunchExe, "*", System.IO.SearchOption.AllDirectories).Length <= 1)
                                {
                                    // Directory.GetFiles with AllDirectories counts files in every
                                    // subfolder. A launch folder holding one file or none in its
                                    // whole tree is skipped; a launch path that is a file is not
                                    // affected by this test.
                                    continue;
                                }

                                // Check if the executable is already mapped to a game entry
                                Guid entryId = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(gameSignature.LaunchExe, entryGuid);
                                // If an ID other than the new generated one was returned then the executable is already mapped to a different game
                                if (entryId != entryGuid)
                                {
                                    // GetOrAdd returned another entry's GUID, so this launch path
                                    // is already claimed. The mappings are reconciled only when
                                    // that entry is the same Steam app.
                                    if (gameScanListData.FoundGames.TryGetValue(entryId, out var conflictedSignature) && conflictedSignature.SourceExId == gameSignature.SourceExId)
                                    {
                                        // newGuid == entryGuid means this Steam id has no prior
                                        // mapping. The SteamId mapping is moved to the GUID that
                                        // owns the executable, so both mappings agree. Otherwise
                                        // the executable's mapping is moved to this id's GUID
                                        // instead. TryUpdate changes a value only if it still
                                        // holds the expected old one.
                                        if (newGuid == entryGuid)
                                        {
                                            // Launchexe was already in use, id is new so we need to update    
                                            gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].TryUpdate(gameSignature.SourceExId, entryId, entryGuid);
                                            // Update our EntryId which is used some lines down to windows signature source
                                            gameSignature.EntryGUID = entryId;
                                        }
                                        else
                                        {
                                            // Launchexe already registered with another id, this id is registered, update launhc exe
                                            gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].TryUpdate(gameSignature.LaunchExe, entryGuid, entryId);
                                        }
                                    }

                                    // Check if we already have extracted an icon for this game yet
                                    if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                                    {
                                        // Try to extract an icon from the game that was found - DisplayIconPath
                                        if (!Dependencies.IconExtractorFacade.ExtractIconDisplayPath(gameSignature, iconDirectory))
                                        {
                                            // This will pass the icon to extract from the ico or exe asynchronously
                                            ExtractIcon(gameSignature, installDirectory, gameListAndSettingsManager, iconExtractionTasks, userId);
                                        }
                                    }
                                }
                                // Add the game to the found list
                                if (canContinue)
                                {
                                    // AddFoundGame receives LaunchExe separately and tags the game
                                    // as found by the library search.
                                    AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, gameSignature.LaunchExe, gameSignature, GameSignature.DetectMethod.STEAM_LIBRARY);
                                }

                            }

                        }
                        catch (Exception exc)
                        {
                            // Any failure for one manifest is logged, and the loop carries on with
                            // the next one.
                            LogMessage(string.Format("Error finding game using SteamLibrarySearch ({0}, {1}): {2}", gameManifest?.AppId, gameManifest?.Name, exc.Message));
                        }
                    }
                }
            }

            // Times only the batch server download, separately from the total.
            var dtDownloadStart = DateTimeOffset.Now;
            // One request covers every deferred app. The dictionary is keyed by the app id as a
            // string, matching SourceExId.
            var steamAppInfos = await this.GetSteamGameInfoFromSteamServer(appInfoFailList);
            var downloadDuration = DateTimeOffset.Now.Subtract(dtDownloadStart);

            LogMessage(string.Format("Scan duration: It took {0} seconds to do SteamLibrary Search-Download",
                downloadDuration.TotalSeconds));

            // Logs each deferred id so games missing from the local store can be traced.
            foreach (var failedInfoItem in appInfoFailList)
            {
                LogMessage("scanning steam game, not in db id is:" + failedInfoItem.Item1.SourceExId);
            }

            // Deferred games are handled in the order they were deferred.
            foreach (var failInfo in appInfoFailList)
            {
                GameSignature gameSignature = failInfo.Item1;
                string installDirectory = failInfo.Item2;

                try
                {
                    // The stop check sits inside the try, and the break still leads to the cleanup
                    // below.
                    if (GetStopScanFlag())
                        break;

                    SteamAppForDB steamAppInfo = null;
                    // If the server result is null, nothing is logged and every deferred game is
                    // skipped. If only this id is missing, it is logged and skipped.
                    if (steamAppInfos != null && !steamAppInfos.TryGetValue(failInfo.Item1.SourceExId, out steamAppInfo))
                    {
                        LogMessage(string.Format("Could not find Id in steamAppinfo: {0} dictionary from steam kit 2", failInfo.Item1.SourceExId));
                    }

                    if (steamAppInfo != null)
                    {
                        try
                        {
                            //Start to check appInfo validation before save to Db
                            var isLaunchExePathValid = IsLaunchExeExists(steamAppInfo, installDirectory, gameSignature);
                            // IsLaunchExeExists also sets LaunchExe and LaunchParams when launch
                            // data is present. When it returns false, any entry already found
                            // under this GUID is removed. Processing then goes on.
                            if (!isLaunchExePathValid)
                            {
                                // The result shows whether an entry was actually removed and is
                                // only logged.
                                bool removeOk = gameScanListData.FoundGames.TryRemove(gameSignature.EntryGUID,out GameSignature _);
                                Dependencies.Log.DebugFormat("LaunchExe for Steam Game does not exist ({0}): {1} - Remove {2}",
                                    gameSignature.DisplayName,
                                    gameSignature.LaunchExe, removeOk ? "successful" : "failed");
                            }

                            //End to check appInfo validation before save to Db
                            await SteamCmdProcessor.AddSteamInfoToSqlite(steamAppInfo);

                            // updated with updated LaunchParam
                            Dependencies.GameSignatureHelper.ExtractDefaultFolderExe(gameSignature, gameSignature.LaunchExe);

                            // The settings lookup is keyed by this GameInfo, which is built from
                            // the signature.
                            var gameInfo = new GameInfo(gameSignature);

                            //get settings from cache (gList.ods)
                            GameSettings settings = gameListAndSettingsManager.GetGameSettingsFromCache(gameInfo, userId);

                            //check updated LaunchPath with settings.INFO_Launch
                            if (settings != null && !gameSignature.LaunchExe.Equals(settings.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // The cached settings object is updated in place when its launch
                                // path differs from the new one, compared with case ignored.
                                settings.INFO_LaunchExe = gameSignature.LaunchExe;
                            }

                            // Extract icons
                            if (!ExtractIconFromAppInfo(steamAppInfo, iconDirectory, gameSignature)
                                && !Dependencies.IconExtractorFacade.ExtractIconDisplayPath(gameSignature, iconDirectory))
                            {
                                // The && chain stops at the first success. It tries the local
                                // Steam icon first, then the signature's display path, and only
                                // then queues the slower file-search task.
                                ExtractIcon(gameSignature, installDirectory, gameListAndSettingsManager, iconExtractionTasks, userId);
                            }

                            // Check if the exe already found or if master list has a icon for a game
                            AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, gameSignature.LaunchExe, gameSignature, GameSignature.DetectMethod.STEAM_LIBRARY);
                        }
                        catch (Exception exc)
                        {
                            // The app info object is formatted into the message, so the text
                            // depends on its ToString.
                            LogMessage(string.Format("Error extracting data from AppInfo ({0}): {1}", steamAppInfo, exc.Message));
                        }
                    }

                    steamAppInfo = null;
                }
                catch (Exception ex)
                {
                    // A failure for one deferred game is logged and the loop moves on to the next
                    // one.
                    Dependencies.Log.Error("Error starting failed app info tasks in GameScannerController", ex);
                }
            }

            // The null-conditional covers a null server result. Clearing lets the entries be
            // released before the method returns.
            steamAppInfos?.Clear();
            appInfoFailList?.Clear();
            steamGameManifests?.Clear();

            LogMessage("Finished SteamLibrary Search");
            DateTime dtEnd = DateTime.Now;
            // Measured from the start of the scan, so it includes both passes and the server
            // download.
            LogMessage(String.Format("Scan duration: It took {0} seconds to do SteamLibrary Search", dtEnd.Subtract(dtStart).TotalSeconds));
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Builds "&lt;SteamPath&gt;/&lt;SteamIconFolder&gt;/&lt;GameIcon&gt;.ico" and lets the
        /// icon facade extract into iconDirectory. Example: GameIcon "abc" gives ".../abc.ico". Any
        /// exception, including a null app info, returns false after logging.
        /// </summary>
        protected virtual bool ExtractIconFromAppInfo(SteamAppForDB steamAppInfo, String iconDirectory, GameSignature gameSignature)
        {
            bool extractedIcon = false;
            try
            {
                // ExtractIconDisplayPath local steam ico path                
                String sourceLocalIco = Path.Combine(SteamPath, GameScannerStrategySteamBase.SteamIconFolder, steamAppInfo.GameIcon + ".ico");
                extractedIcon = Dependencies.IconExtractorFacade.ExtractIconDisplayPath(gameSignature, iconDirectory, sourceLocalIco);
            }
            catch (Exception exc)
            {
                extractedIcon = false;
                LogMessage(string.Format("Exception extracting icon for Steam Game ({0}): {1}", gameSignature.DisplayName, exc.Message));
            }
            return extractedIcon;
        }

        /// <summary>
        /// The cached icon is named after the entry GUID, "&lt;GUID&gt;.ico" in the user's icon
        /// folder. The folder is created outside the try, so a failure there reaches the caller. An
        /// existing cached file is reused at once. Otherwise a LongRunning task is created but not
        /// started and is added to the queue; whoever drains the queue must start it.
        /// </summary>
        protected virtual void ExtractIcon(GameSignature gameSignature, String installFolder, IGameListAndSettingsManager gameListAndSettingsManager, ConcurrentQueue<Task<GameSignature>> additionalTasks, string userId)
        {
            string iconFolder = gameListAndSettingsManager.GetIconFolder(userId);
            string iconFileName = Path.Combine(iconFolder, gameSignature.EntryGUID.ToString() + ".ico");
            if (!Directory.Exists(iconFolder))
            {
                Directory.CreateDirectory(iconFolder);
            }
            try
            {
                if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    if (File.Exists(iconFileName))
                    {
                        gameSignature.DisplayIconPath = iconFileName;
                    }
                    else
                    {
                        // Prep complex extractions as a task
                        Task<GameSignature> iconExtractionTask = new Task<GameSignature>(() =>
                        {
                            // The task body runs later and changes the same signature object,
                            // setting DisplayIconPath. Exceptions in it fault the task rather than
                            // reaching the catch of this method.
                            ExtractIconForGameSignature(gameSignature, gameListAndSettingsManager, userId);
                            if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                            {
                                // Gathers every .exe and .ico under the install folder, matching
                                // the extension with case ignored. AsOrdered keeps the enumeration
                                // order, so the FirstOrDefault picks below depend on that order.
                                IEnumerable<String> files = Directory.EnumerateFiles(installFolder, "*.*", System.IO.SearchOption.AllDirectories)
                                    .AsParallel()
                                    .AsOrdered()
                                    .Where(f => f.ToLower().EndsWith(".exe") || f.ToLower().EndsWith(".ico"))
                                    .ToList();
                                // Extract the icon from the title .exe            
                                ExtractIconFromTitleExe(gameSignature, files, iconFileName);

                                // Extract the icon from the .ico (should only be used as a last resort)
                                ExtractIconWithIcoFile(gameSignature, files, iconFileName);

                                // The fallbacks run in this order: exact title match, a single
                                // .ico copy, version-info match, then word ranking. Each returns
                                // at once once DisplayIconPath points to an existing file, so the
                                // first success stops the rest.
                                ExtractIconFromAllPossibleExeFileInfo(gameSignature, files, iconFileName);
                                // Extract the icon from random .exe             
                                ExtractIconFromAllPossibleExe(gameSignature, files, iconFileName);
                            }
                            return gameSignature;
                        }, TaskCreationOptions.LongRunning);
                        additionalTasks.Enqueue(iconExtractionTask);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tries every .exe, best match first. It stops at the first one whose icon extracts and
        /// returns false when the stop flag is set or nothing works.
        /// </summary>
        protected virtual bool ExtractIconFromAllPossibleExe(GameSignature gameSignature, IEnumerable<String> files, String icoFileDestination)
        {
            if (GetStopScanFlag()) return false;

            bool bSucceed = false;
            try
            {
                if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    // Try to pull icons from a exe using a matching game title
                    var splitTitle = gameSignature.DisplayName.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // This linq query will search through all the found exe's and return ones containing words
                    foreach (String exe in (files.Where(f => f.ToLower().EndsWith(".exe"))).OrderByDescending(e =>
                    {
                        // The rank is the number of title words found in the file name, with case
                        // ignored. Example: title "Space Miner Deluxe" gives "spaceminer.exe" rank
                        // 2 and "launcher.exe" rank 0. OrderByDescending is stable, so equal ranks
                        // keep the list order, and rank 0 files are still tried.
                        int rank = 0;
                        string filename = Path.GetFileNameWithoutExtension(e);
                        if (!string.IsNullOrEmpty(filename))
                        {
                            for (int i = 0; i < splitTitle.Length; i++)
                            {
                                if (filename.ToLower().Contains(splitTitle[i]))
                                {
                                    rank++;
                                }
                            }
                        }
                        return rank;
                    }))
                    {
                        if (!string.IsNullOrEmpty(exe) && ExtractIconFromExe(gameSignature, exe, icoFileDestination))
                        {
                            bSucceed = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }

            return bSucceed;
        }

        /// <summary>
        /// Ranks executables by their version resource rather than their file name. Only title
        /// words longer than three characters count. Example: "The Deep Space Miner" keeps "deep",
        /// "space" and "miner".
        /// </summary>
        protected virtual bool ExtractIconFromAllPossibleExeFileInfo(GameSignature gameSignature, IEnumerable<String> files, String icoFileDestination)
        {
            if (GetStopScanFlag()) return false;

            bool bSucceed = false;
            try
            {
                if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    var splitTitle = gameSignature.DisplayName.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(s => s.Length > 3)
                        .ToList();

                    // This linq query will search through all the found exe's and return ones containing words
                    foreach (String exe in (files.Where(f => f.ToLower().EndsWith(".exe"))).OrderByDescending(e =>
                         {
                             // Each word found in ProductName or FileDescription adds one, but the
                             // key is only whether any was found. Matching files move to the
                             // front, keeping their order, and non-matching files are still tried.
                             int iNumFound = 0;
                             try
                             {
                                 // The exe is accessible, so lets try to get the FileDescription and ProductName to match what they probably do in the task maanager
                                 var versionInfo = FileVersionInfo.GetVersionInfo(e);
                                 if (!string.IsNullOrEmpty(versionInfo.ProductName))
                                 {
                                     for (int i = 0; i < splitTitle.Count; i++)
                                     {
                                         if (versionInfo.ProductName.ToLower().Contains(splitTitle[i]))
                                         {
                                             iNumFound++;
                                         }
                                     }
                                 }

                                 if (!string.IsNullOrEmpty(versionInfo.FileDescription))
                                 {
                                     for (int i = 0; i < splitTitle.Count; i++)
                                     {
                                         if (versionInfo.FileDescription.ToLower().Contains(splitTitle[i]))
                                         {
                                             iNumFound++;
                                         }
                                     }
                                 }
                             }
                             catch (Exception) { }
                             // A file whose version info can't be read gets false and sorts with
                             // the non-matching files.
                             return iNumFound > 0;
                         }))
                    {
                        if (!string.IsNullOrEmpty(exe) && ExtractIconFromExe(gameSignature, exe, icoFileDestination))
                        {
                            bSucceed = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }

            return bSucceed;
        }

        /// <summary>
        /// Looks for an executable named after the cleaned title. If no exact match exists, it
        /// takes the first file whose name contains the title with spaces removed.
        /// </summary>
        protected virtual bool ExtractIconFromTitleExe(GameSignature gameSignature, IEnumerable<String> files, String icoFileDestination)
        {
            if (GetStopScanFlag()) return false;

            bool succeed = false;
            try
            {
                if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    // Each run of characters that are not alphanumeric becomes one space. Example:
                    // "Space-Miner: Deluxe" becomes "Space Miner Deluxe".
                    string decodedDisplayName = Regex.Replace(gameSignature.DisplayName, "[^0-9a-zA-Z]+", " ");

                    string titleExeName = String.Format("{0}.exe", decodedDisplayName);
                    string titleExeNoWhiteSpace = String.Format("{0}.exe", decodedDisplayName.Replace(" ", string.Empty));
                    string titleNoWhiteSpace = decodedDisplayName.Replace(" ", string.Empty);

                    // The abbreviation is built from the first letter of each word. For "Space
                    // Miner Deluxe" that gives "SMD.exe", alongside "Space Miner Deluxe.exe" and
                    // "SpaceMinerDeluxe.exe".
                    StringBuilder abreviation = new StringBuilder();
                    decodedDisplayName.Split(new char[] { ' ', '\'', '"' }, StringSplitOptions.RemoveEmptyEntries)
                        .ToList().ForEach((s) => { abreviation.Append(s[0]); });
                    string titleAbreviated = String.Format("{0}.exe", abreviation);

                    // Okay first we need to find the App, this is often a .exe with a name similar to the game, sometimes has a different name than what we may think. Frequently the name is a version of the alphanumeric title of the game
                    string titleExe = files.FirstOrDefault(f =>
                    {
                        // A file matches when its full name equals one of the three candidate
                        // names, or when its base name equals the title with spaces removed,
                        // either as is or after stripping special characters. For example,
                        // "Space_Miner_Deluxe.exe" reduces to "SpaceMinerDeluxe".
                        string fileName = Path.GetFileName(f);
                        string filenameWithoutExtension = Path.GetFileNameWithoutExtension(f);
                        string filenameNoSpecialsWithoutExtension = Regex.Replace(filenameWithoutExtension ?? string.Empty, "[^0-9a-zA-Z]+", string.Empty);

                        bool matchesDisplayName = !string.IsNullOrEmpty(filenameWithoutExtension) && filenameWithoutExtension.Equals(titleNoWhiteSpace, StringComparison.CurrentCultureIgnoreCase);
                        bool matchesAlphaNumericDisplayName = !string.IsNullOrEmpty(filenameWithoutExtension) && filenameNoSpecialsWithoutExtension.Equals(titleNoWhiteSpace, StringComparison.CurrentCultureIgnoreCase);

                        return (!String.IsNullOrEmpty(fileName) && (fileName.Equals(titleExeName, StringComparison.CurrentCultureIgnoreCase) || fileName.Equals(titleExeNoWhiteSpace, StringComparison.CurrentCultureIgnoreCase) || fileName.Equals(titleAbreviated, StringComparison.CurrentCultureIgnoreCase)))
                        || (matchesDisplayName || matchesAlphaNumericDisplayName);
                    });

                    // The exact match is preferred; the contains search runs only when no exact
                    // match exists.
                    if (!String.IsNullOrEmpty(titleExe))
                    {
                        succeed = ExtractIconFromExe(gameSignature, titleExe, icoFileDestination);
                    }
                    else
                    {
                        // If the full game name doesn't match try a contains
                        String containsTitleExe = files.FirstOrDefault(f =>
                        {
                            // Containment is checked with case ignored. Example:
                            // "SpaceMinerDeluxeLauncher.exe" contains "spaceminerdeluxe".
                            String fileName = Path.GetFileName(f);
                            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(f);
                            string filenameNoSpecialsWithoutExtension = Regex.Replace(filenameWithoutExtension ?? string.Empty, "[^0-9a-zA-Z]+", string.Empty);

                            bool containsDisplayName = !string.IsNullOrEmpty(filenameWithoutExtension) && filenameWithoutExtension.ToLower().Contains(titleNoWhiteSpace.ToLower());
                            bool containsAlphaNumericDisplayName = !string.IsNullOrEmpty(filenameWithoutExtension) &&   filenameNoSpecialsWithoutExtension.ToLower().Contains(titleNoWhiteSpace.ToLower());

                            return (!String.IsNullOrEmpty(fileName)) && (containsDisplayName || containsAlphaNumericDisplayName);
                        });
                        if (!String.IsNullOrEmpty(containsTitleExe))
                        {
                            succeed = ExtractIconFromExe(gameSignature, containsTitleExe, icoFileDestination);
                        }
                    }
                }
            }
            catch (Exception) { }

            return succeed;
        }

        /// <summary>
        /// Extracts the icon of the exe into the folder of the destination file.
        /// </summary>
        protected virtual bool ExtractIconFromExe(GameSignature gameSignature, string exe, string icoFileDestination)
        {
            // Only the folder of icoFileDestination is passed to the facade; the file name given
            // in it plays no part in this call.
            return Dependencies.IconExtractorFacade.ExtractIconDisplayPath(gameSignature, Path.GetDirectoryName(icoFileDestination), exe);
        }

        /// <summary>
        /// Copies the folder's .ico file when there is exactly one. SingleOrDefault returns null
        /// for none and throws when there are several. In that case the message is logged and false
        /// is returned. Example: a.ico and b.ico give a throw; a.ico alone is copied.
        /// </summary>
        protected virtual bool ExtractIconWithIcoFile(GameSignature gameSignature, IEnumerable<String> files, String icoFileDestination)
        {
            if (GetStopScanFlag()) return false;

            bool succeed = false;
            try
            {
                if (String.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    try
                    {
                        // Simple icon file copy
                        String icoFile = files.SingleOrDefault(f => f.ToLower().EndsWith(".ico"));
                        if (!string.IsNullOrEmpty(icoFile))
                        {
                            // Overwrite is allowed, so an older cached icon with this name is
                            // replaced.
                            File.Copy(icoFile, icoFileDestination, true);
                            gameSignature.DisplayIconPath = icoFileDestination;
                            succeed = true;
                        }
                    }
                    catch (Exception)
                    {
                        // The log text assumes the cause is several .ico files; a failed copy is
                        // logged with the same message.
                        LogMessage("Failed to extract icon for Steam Game using ExtractIconWithIcoFile - more than 1 .ico file.");
                    }
                }
            }
            catch (Exception)
            {
                //If the file exists already for some reason, still set the path
                if (!String.IsNullOrEmpty(icoFileDestination) && File.Exists(icoFileDestination))
                    gameSignature.DisplayIconPath = icoFileDestination;
            }

            // Returns true only when this method copied an icon itself.
            return succeed;
        }

        // Gets all SteamAppManifest files from the steam app library folders
        // Returns: List<Tuple<Library folder, List<SteamAppManfiles -> app id>>>
        protected virtual List<Tuple<String, List<SteamAppManifest>>> GetAppManifests(SteamLibraryFolders steamLibraryFolders)
        {
            // The main library folder is listed first as given. Each extra library gets
            // "SteamApps" appended and is kept only if that folder exists. Errors for single
            // folders are ignored.
            List<String> steamLibraryFolderList = new List<String>();
            if (!String.IsNullOrEmpty(steamLibraryFolders.MainLibraryFolder))
            {
                // Add the main folder first
                steamLibraryFolderList.Add(steamLibraryFolders.MainLibraryFolder);
            }
            // Then add all the other library folders after
            foreach (string libraryFolder in steamLibraryFolders.GetLibraryFolders1To7())
            {
                try
                {
                    string steamAppsFolder = Path.Combine(libraryFolder, "SteamApps");
                    if (!String.IsNullOrEmpty(steamAppsFolder) && Directory.Exists(steamAppsFolder))
                    {
                        steamLibraryFolderList.Add(steamAppsFolder);
                    }
                }
                catch (Exception) { }

            }

            // Each result pairs a library folder with its parsed manifests. ScanAsync uses the
            // folder path to build "<folder>/common/<installdir>".
            List<Tuple<String, List<SteamAppManifest>>> retVal = new List<Tuple<String, List<SteamAppManifest>>>();
            foreach (string steamLibraryFolder in steamLibraryFolderList)
            {
                List<SteamAppManifest> appManifests = new List<SteamAppManifest>();
                try
                {
                    // Library contains appmanifest_1234.acf files which contain an entry for each steam app
                    foreach (string manifestFile in Directory.GetFiles(steamLibraryFolder, "*.acf"))
                    {
                        // Only the top level of each library folder is searched for .acf files.
                        string steamAppManifestJson = null;
                        try
                        {
                            // The file is opened for reading with the default share; if the
                            // client holds it locked, the read fails and that manifest is dropped.
                            using (FileStream fileStreamVdf = new FileStream(manifestFile, FileMode.Open, FileAccess.Read))
                            using (TextReader textReader = new StreamReader(fileStreamVdf))
                            {
                                String fileContent = textReader.ReadToEnd();
                                // The manifest text is turned into JSON first, so it can be
                                // deserialized like any other JSON.
                                steamAppManifestJson = Dependencies.SteamDataDeserializers.SteamDataToJsonConvertSerializer.Convert(fileContent);
                            }
                        }
                        catch (Exception) { steamAppManifestJson = null; }

                        // A failed read leaves the JSON null. Only a non-null manifest with an
                        // AppId is kept.
                        SteamAppManifest appManifest = Dependencies.Serializers.JsonSerializer.DeserializeString<SteamAppManifest>(steamAppManifestJson);
                        if (appManifest != null && !String.IsNullOrEmpty(appManifest.AppId))
                        {
                            appManifests.Add(appManifest);
                        }
                    }

                    // Libraries without usable manifests are left out of the result entirely.
                    if (appManifests.Any())
                    {
                        retVal.Add(new Tuple<String, List<SteamAppManifest>>(steamLibraryFolder, appManifests));
                    }

                }
                catch (Exception exc) { LogMessage("Error getting AppManifests (" + steamLibraryFolder + "): " + exc.Message); }
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when the steamapps folder or libraryfolders.vdf is missing. Otherwise it
        /// sets MainLibraryFolder to the steamapps folder itself, not to Steam's root.
        /// </summary>
        protected virtual SteamLibraryFolders GetLibraryFolders()
        {
            string steamAppsFolder = Path.Combine(SteamPath, "steamapps");
            if (!Directory.Exists(steamAppsFolder)) return null;

            string libraryFoldersFile = Path.Combine(steamAppsFolder, "libraryfolders.vdf");
            if (!File.Exists(libraryFoldersFile)) return null;

            String json;
            try
            {
                // A read or conversion error leaves json null instead of throwing.
                using (FileStream fileStreamVdf = new FileStream(libraryFoldersFile, FileMode.Open, FileAccess.Read))
                using (TextReader textReader = new StreamReader(fileStreamVdf))
                {
                    String fileContent = textReader.ReadToEnd();
                    json = Dependencies.SteamDataDeserializers.SteamDataToJsonConvertSerializer.Convert(fileContent);
                }
            }
            catch (Exception) { json = null; }

            SteamLibraryFolders library = Dependencies.Serializers.JsonSerializer.DeserializeString<SteamLibraryFolders>(json);
            library.MainLibraryFolder = steamAppsFolder;
            return library;
        }

        /// <summary>
        /// Returns the first entry for the Steam id whose title equals the display name, ignoring
        /// case and surrounding spaces. A missing key throws KeyNotFoundException inside the try,
        /// so it gives null. Example: " Space Miner " matches "space miner".
        /// </summary>
        private GuidAndGameTitle FindExactMatch(Dictionary<string, List<GuidAndGameTitle>> egidSteamIdGuids, string steamId, string displayName)
        {
            try
            {
                return egidSteamIdGuids[steamId].FirstOrDefault(g => displayName.Trim().Equals(g.GameTitle.Trim(), StringComparison.CurrentCultureIgnoreCase));
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Deferred app ids are parsed as uint and requested in one call. Unparseable ids are
        /// logged, showing the install folder, and left out. Example: "440" is sent and "abc" is
        /// skipped.
        /// </summary>
        private async Task<Dictionary<string, SteamAppForDB>> GetSteamGameInfoFromSteamServer(List<Tuple<GameSignature, string>> appInfoFailed)
        {
            Dictionary<string, SteamAppForDB> steamAppInfos = new Dictionary<string, SteamAppForDB>();

            // An empty list returns an empty dictionary without contacting the server.
            if (appInfoFailed.Count > 0)
            {
                List<uint> ids = new List<uint>();
                foreach (var item in appInfoFailed)
                {
                    if (uint.TryParse(item.Item1.SourceExId, out var appId))
                    {
                        ids.Add(appId);
                    }
                    else
                    {
                        LogMessage(string.Format("Could not parse id {0}", item.Item2));
                    }
                }

                steamAppInfos = await SteamCmdProcessor.GetAppInfoForDBDataBySteamKitAsync(ids);
            }

            return steamAppInfos;
        }

        /// <summary>
        /// Joins a base path with a relative path that overlaps it. The %ProgramFiles%\Steam token
        /// is first removed from path2, ignoring case. Example: path1 "lib/Foo" and path2
        /// "Foo/bin/run" share "Foo". That leaves ["lib"] from path1, and the result is
        /// "lib/Foo/bin/run" with the platform separator.
        /// </summary>
        private string GetPossibleExePath(string path1, string path2)
        {
            if (path2.Contains(@"%programfiles%\Steam", StringComparison.OrdinalIgnoreCase))
            {
                path2 = Regex.Replace(path2, @"%ProgramFiles%\\Steam", "", RegexOptions.IgnoreCase);
            }
            var path1Split = path1
                .Split(new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var path2Split = path2
                .Split(new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Intersect yields each shared segment once. For each one, only its last occurrence in
            // path1 is removed.
            var similarDir = path1Split.Intersect(path2Split, StringComparer.CurrentCultureIgnoreCase).ToList();
            foreach (var item in similarDir)
            {
                path1Split.RemoveAt(path1Split.LastIndexOf(item));
            }

            var path = path1Split.ToList();
            // path1 must keep at least one segment after the removal, or path[0] throws.
            var rootPath = $"{path[0]}:\\";
            var finalPath = Path.Combine(path.Concat(path2Split).ToArray());
            return finalPath;
        }

        private bool checkAppintegrity(string app)
        {
            bool check = true;
            if (!string.IsNullOrEmpty(app) && Directory.Exists(app))
            {
                if (Directory.GetFiles(Path.Combine(app, "Contents/MacOS")).Length != 0)
                    return true;
            }

            return check;
        }

        /// <summary>
        /// Uses only the first launch entry. The first .app folder under the install folder becomes
        /// LaunchExe, or the install folder itself when there is none, and that entry's LaunchArg
        /// becomes LaunchParams. It returns false for null or empty launch data, and errors from
        /// the directory search reach the caller.
        /// </summary>
        private bool IsLaunchExeExists(SteamAppForDB steamAppInfo, string installDirectory, GameSignature gameSignature)
        {
            List<SteamLaunchData> launchDatas = steamAppInfo.GetLaunchData();
            if (launchDatas == null)
            {
                return false;
            }

            foreach (SteamLaunchData launchData in launchDatas)
            {
                String launchExe = null;
                // instead of derived directly from steam metadata, directly get .app dir from game install folder
                string[] folders = Directory.GetDirectories(installDirectory, "*.app", SearchOption.AllDirectories);
                if (folders != null && folders.Length > 0)
                {
                    launchExe = folders[0];
                }
                else
                {
                    launchExe = installDirectory;
                }

                if (!String.IsNullOrEmpty(launchExe))
                {
                    gameSignature.LaunchExe = launchExe;
                    gameSignature.LaunchParams = launchData.LaunchArg;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reuses the GUID already mapped to this Steam id. If there is none, a new GUID is created
        /// from the source and id without storing it; storing is left to GetEntryGuid.
        /// </summary>
        private Guid GetNewGuid(IGameScanListData gameScanListData, GameSignature gameSignature)
        {
            Guid newGuid;
            if (gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].ContainsKey(gameSignature.SourceExId))
            {
                gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].TryGetValue(gameSignature.SourceExId, out newGuid);
            }
            else
            {
                newGuid = CreateEntryGuid(GameSignature.GameSourceEx.STEAM, gameSignature.SourceExId);
            }
            return newGuid;
        }

        /// <summary>
        /// GetOrAdd keeps an existing value. The returned GUID equals newGuid unless another
        /// scanner mapped this Steam id first.
        /// </summary>
        private Guid GetEntryGuid(IGameScanListData gameScanListData, GameSignature gameSignature, Guid newGuid)
        {
            return gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].GetOrAdd(gameSignature.SourceExId, newGuid);
        }

        #endregion
    }
}
