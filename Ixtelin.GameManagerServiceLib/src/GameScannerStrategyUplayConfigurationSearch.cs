/*
 * Builds UPLAY found-game entries from the launcher's game configuration data. For each game it
 * resolves an existing launch file and its registry location, then chooses an entry id that stays
 * consistent with entries already known. The launch path is tried from the first offline
 * executable, then the first online executable, and finally from install directories read
 * separately and matched by display name. The id is looked up through existing UPLAY registry
 * keys, the game name, and the LaunchExe, LaunchHelperExe and LaunchUrl mappings that
 * gameScanListData shares with other strategies. Games without an existing launch file are not
 * added.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

// ReSharper disable once CheckNamespace
namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.High)]
    public class GameScannerStrategyUplayConfigurationSearch : GameScannerStrategyBase
    {
        public GameScannerStrategyUplayConfigurationSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting UplayConfiguration Search");
            var scanStartTime = DateTime.Now;

            var gameDataList = Dependencies.UplayConfigurationDataReader.GetUplayData(false);

            var uplayRegAndDirectoryDictionary = new Dictionary<string, UplayRegistryAndDirectory>();
            // Install directories are keyed by display name; unnamed entries are skipped, and the
            // first entry for a repeated name is kept. A failure while reading them is logged, and
            // the scan carries on with whatever entries were added before it, possibly none, which
            // leaves the last fallback with nothing to match.
            try
            {
                var uplayGameDirectory = Dependencies.UplayConfigurationDataReader.GetUplayGameDirectories();
                foreach (var uplayReg in uplayGameDirectory)
                {
                    if (!string.IsNullOrEmpty(uplayReg.DisplayName) && !uplayRegAndDirectoryDictionary.ContainsKey(uplayReg.DisplayName))
                    {
                        uplayRegAndDirectoryDictionary.Add(uplayReg.DisplayName, uplayReg);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage($"Error getting Uplay registry and directories: {e.Message}");
            }

            // Maps the registry key of each existing UPLAY entry to its entry id, compared
            // case-insensitively. When two entries share a key, the one enumerated last wins.
            var uplayGamesRegistryGuidMappings = new Dictionary<string, Guid>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var existingGameSig in gameListAndSettingsManager.MasterGameListDictionary.Values.Where(m => m.SourceEx == GameSignature.GameSourceEx.UPLAY))
            {
                if (!String.IsNullOrEmpty(existingGameSig.RegistryKey))
                {
                    uplayGamesRegistryGuidMappings[existingGameSig.RegistryKey] = existingGameSig.EntryGUID;
                }
            }

            foreach (var currentGame in gameDataList)
            {
                if (GetStopScanFlag())
                    break;

                // These are reset for each game, so nothing carries over from the previous one.
                string launchPath = null;
                string launchRegistryKey = null;
                string launchRegistryValue = null;

                // parse the info we need from the game config file
                try
                {
                    if (currentGame.OfflineExecutable != null && currentGame.OfflineExecutable.Any())
                    {
                        var offlineExecutable = currentGame.OfflineExecutable.FirstOrDefault();

                        launchPath = offlineExecutable?.GetFullPath();

                        // A RelativePath containing "HKEY" is treated as the registry location;
                        // otherwise DirectoryRegistry supplies the key and value.
                        if (!String.IsNullOrEmpty(offlineExecutable?.RelativePath) && offlineExecutable.RelativePath.Contains("HKEY"))
                        {
                            offlineExecutable.GetRegistryKeyAndValue(offlineExecutable.RelativePath, out launchRegistryKey, out launchRegistryValue);
                        }
                        else
                        {
                            offlineExecutable.GetRegistryKeyAndValue(offlineExecutable.DirectoryRegistry, out launchRegistryKey, out launchRegistryValue);
                        }

                    }

                    // The online executable is consulted only when the offline one gave no path or
                    // a missing file. When it is used, it also replaces the registry key and value
                    // found above.
                    if (String.IsNullOrEmpty(launchPath) || !Dependencies.PathWrapper.FileExists(launchPath))
                    {
                        if (currentGame.OnlineExecutable != null && currentGame.OnlineExecutable.Any())
                        {
                            var onlineExecutable = currentGame.OnlineExecutable.FirstOrDefault();

                            launchPath = onlineExecutable?.GetFullPath();

                            if (!String.IsNullOrEmpty(onlineExecutable?.RelativePath) && onlineExecutable.RelativePath.Contains("HKEY"))
                            {
                                onlineExecutable.GetRegistryKeyAndValue(onlineExecutable.RelativePath, out launchRegistryKey, out launchRegistryValue);
                            }
                            else
                            {
                                onlineExecutable.GetRegistryKeyAndValue(onlineExecutable.DirectoryRegistry, out launchRegistryKey, out launchRegistryValue);
                            }
                        }
                    }

                    // The path is canonized once here; the existence checks that follow run on the
                    // canonized form.
                    launchPath = launchPath?.CanonizePath();

                    if (String.IsNullOrEmpty(launchPath) || !Dependencies.PathWrapper.FileExists(launchPath))
                    {
                        // Last fallback: the install-directory entry with the same display name is
                        // combined with the executable's DirectoryAppend and RelativePath, offline
                        // first and then online. Its registry key and value replace the config's
                        // only when the combined file exists. A null Name makes this dictionary
                        // lookup throw, and the catch below then clears launchPath so the game is
                        // skipped.
                        if (uplayRegAndDirectoryDictionary.ContainsKey(currentGame.Name))
                        {
                            if (uplayRegAndDirectoryDictionary.TryGetValue(currentGame.Name, out var uplayData))
                            {
                                if (currentGame.OfflineExecutable != null && currentGame.OfflineExecutable.Any())
                                {
                                    var path = uplayData.GetFullPath(currentGame.OfflineExecutable.FirstOrDefault()?.DirectoryAppend, currentGame.OfflineExecutable.FirstOrDefault()?.RelativePath);
                                    if (!String.IsNullOrEmpty(path) && Dependencies.PathWrapper.FileExists(path))
                                    {
                                        launchPath = path;
                                        launchRegistryKey = uplayData.RegistryKey;
                                        launchRegistryValue = uplayData.RegistryValue;
                                    }
                                }

                                if (String.IsNullOrEmpty(launchPath) || !Dependencies.PathWrapper.FileExists(launchPath))
                                {
                                    if (currentGame.OnlineExecutable != null && currentGame.OnlineExecutable.Any())
                                    {
                                        var path = uplayData.GetFullPath(currentGame.OnlineExecutable.FirstOrDefault()?.DirectoryAppend, currentGame.OnlineExecutable.FirstOrDefault()?.RelativePath);
                                        if (!String.IsNullOrEmpty(path) && Dependencies.PathWrapper.FileExists(path))
                                        {
                                            launchPath = path;
                                            launchRegistryKey = uplayData.RegistryKey;
                                            launchRegistryValue = uplayData.RegistryValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Clearing the path on any error keeps a partly resolved game from being
                    // added.
                    launchPath = null;
                    LogMessage($"Error extracting LaunchExe from Uplay Data ({currentGame?.Name}): {e.Message}");
                }

                // The file is checked again here because each earlier branch may have left a path
                // that does not exist.
                if (!String.IsNullOrEmpty(launchPath) && Dependencies.PathWrapper.FileExists(launchPath))
                {
                    // sometimes exchange is dirty
                    try
                    {
                        if (!String.IsNullOrEmpty(currentGame.Name) && (currentGame.Name.Contains("�") || currentGame.Name.Contains("�")))
                        {
                            // The name is cleaned before the id is computed, so the name-based
                            // GUID, the display name and the LaunchUrl all use the stripped name.
                            currentGame.Name = currentGame.Name.Replace("�", String.Empty).Replace("�", String.Empty);
                        }

                        Guid entryId;
                        // Drops the 32-bit registry view segment for lookups only, so
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\X" becomes
                        // "HKEY_LOCAL_MACHINE\SOFTWARE\X". The entry itself still stores the
                        // original key and value.
                        var cleanLaunchRegistryKey = launchRegistryKey?.Replace("\\WOW6432Node\\", "\\");
                        var cleanLaunchRegistryValue = launchRegistryValue?.Replace("\\WOW6432Node\\", "\\");

                        //stitch the game together
                        if (cleanLaunchRegistryKey != null && uplayGamesRegistryGuidMappings.ContainsKey(cleanLaunchRegistryKey))
                        {
                            entryId = uplayGamesRegistryGuidMappings[cleanLaunchRegistryKey];
                        }
                        else if (cleanLaunchRegistryValue != null && uplayGamesRegistryGuidMappings.ContainsKey(cleanLaunchRegistryValue))
                        {
                            entryId = uplayGamesRegistryGuidMappings[cleanLaunchRegistryValue];
                        }
                        else if (!String.IsNullOrEmpty(currentGame.Name))
                        {
                            entryId = CreateEntryGuid(GameSignature.GameSourceEx.UPLAY, currentGame.Name);
                            // If the UPLAY-derived id already belongs to an entry of another
                            // source, the id is derived again with that source, in the same way
                            // the Twitch strategy does.
                            if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(entryId, out GameSignature existingGameSig) &&
                                existingGameSig.SourceEx != GameSignature.GameSourceEx.UPLAY)
                            {
                                entryId = CreateEntryGuid(existingGameSig.SourceEx, currentGame.Name);
                            }
                        }
                        else
                        {
                            // Reached with a null or empty name, which is passed to
                            // CreateEntryGuid as it is.
                            entryId = CreateEntryGuid(GameSignature.GameSourceEx.UPLAY, currentGame.Name);
                        }

                        //find LaunchExe
                        var canonLaunchPath = launchPath;
                        // Whichever entry first registers this canonical launch path owns its id,
                        // and a later game with the same path adopts that id.
                        var launchExeEntryGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(canonLaunchPath, entryId);
                        if (launchExeEntryGuid != entryId)
                        {
                            //found it so use their entryguid
                            entryId = launchExeEntryGuid;
                        }

                        //find in LaunchHelperExe matches
                        if (gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchHelperExe].TryGetValue(canonLaunchPath, out var launchHelperExeEntryGuid) &&
                            launchHelperExeEntryGuid != entryId)
                        {
                            gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].TryUpdate(canonLaunchPath, launchHelperExeEntryGuid, entryId);
                            entryId = launchHelperExeEntryGuid;
                        }

                        //collect into usable data
                        var launchUrl = currentGame.GetLaunchUrl();
                        // Applied last, so an id already stored for this launch URL overrides
                        // every choice made above.
                        entryId = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchUrl].GetOrAdd(launchUrl, entryId);
                        // RegistryKey and RegistryPathKeyName keep the raw values, including any
                        // WOW6432Node segment.
                        var uplayEntry = new GameSignature
                        {
                            EntryGUID = entryId,
                            DisplayName = currentGame.Name,
                            LaunchExe = launchPath,
                            LaunchUrl = launchUrl,
                            SourceEx = GameSignature.GameSourceEx.UPLAY,
                            RegistryKey = launchRegistryKey,
                            RegistryPathKeyName = launchRegistryValue
                        };

                        if (CanSkipGame(uplayEntry, gameScanListData.UserGameList, gameScanListData.FoundGames))
                            continue;

                        // settings just in case
                        uplayEntry.OverlayEnabled = "1";
                        uplayEntry.OverlayDefault = GameSignature.OverlayDefaultSetting.WINDOWED;
                        uplayEntry.MachineID = gameListAndSettingsManager.MachineId;
                        AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, uplayEntry.LaunchExe, uplayEntry, GameSignature.DetectMethod.UPLAY_DB);
                    }
                    catch (Exception e)
                    {
                        // The error is logged with the game name, and only that game is skipped.
                        LogMessage($"Error finding game using UplayConfigurationSearch ({currentGame?.Name}): {e.Message}");
                    }
                }
            }

            // The config list is cleared once every game has been processed or the stop flag has
            // ended the loop.
            gameDataList?.Clear();
            gameDataList = null;

            LogMessage("Finished UplayConfiguration Search");
            var scanStopTime = DateTime.Now;
            LogMessage($"Scan duration: It took {scanStopTime.Subtract(scanStartTime).TotalSeconds} seconds to do UplayConfiguration Search");
        }
    }
}
