/*
 * Turns the games reported by BethesdaGamesReader into found games, each with a resolved
 * executable. When the game's launch URL matches a master list entry, and the install folder name
 * equals the first segment of that entry's DefaultFolderExe, the entry's 64-bit and then 32-bit
 * components are tried under the parent directory. If that gives nothing, the install folder is
 * searched for executables whose names are not in the blacklist. Master list matches copy
 * community settings. Other games get a GUID chained through the LaunchExe and LaunchUrl mappings,
 * plus registry fields and an icon copied into the user's icon folder. The constructor loads the
 * blacklist before any scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;
namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.Normal)]
    public class GameScannerStrategyBethesdaRegistry : GameScannerStrategyBase
    {
        /// <summary>
        /// Set once by ReadBlackList in the constructor and never null afterwards. It is
        /// case-insensitive when loaded from the file.
        /// </summary>
        private HashSet<string> blackListedExes;

        public GameScannerStrategyBethesdaRegistry(IGameScannerStrategyDependencies dependencies)
            : base(dependencies)
        {
            // Must run before Scan, because the exe filters read blackListedExes.
            ReadBlackList();
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager,
                                    IGameScanListData gameScanListData,
                                    ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
                                    string userId)
        {
            LogMessage("Starting Bethesda Search");

            var timeStart = DateTime.Now;

            var bethesdaGames = Dependencies.BethesdaGamesReader.GetInstalledGames();

            // This early return logs the finish message but not the duration.
            if (!bethesdaGames.Any())
            {
                LogMessage("Finished Bethesda Search");
                return;
            }

            var iconFolder = gameListAndSettingsManager.GetIconFolder(userId);

            // Launch URLs are matched without regard to case. If two master list entries share a
            // URL, the later one wins.
            var launchUrlMglDictionary = new Dictionary<string, GameSignature>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var game in gameListAndSettingsManager.MasterGameListDictionary.Values.Where(m => m.SourceEx == GameSignature.GameSourceEx.BETHESDA))
            {
                if (!string.IsNullOrEmpty(game.LaunchUrl))
                {
                    launchUrlMglDictionary[game.LaunchUrl] = game;
                }
            }

            // Only backslashes are used as separators when splitting and trimming below.
            var splitChars = new[] { '\\' };

            foreach (var bethesdaGameData in bethesdaGames)
            {
                if (GetStopScanFlag())
                {
                    break;
                }

                var launchUrl = bethesdaGameData.GetLaunchUrl();

                if (!string.IsNullOrEmpty(launchUrl))
                {
                    var exePath = string.Empty;
                    List<string> allPossibleExes = null;

                    // run both methods of checking exe path as there may not always be an exe in the folder
                    GameSignature mglGameData = null;
                    if (launchUrlMglDictionary.TryGetValue(launchUrl, out mglGameData))
                    {
                        // Path.GetFileName returns an empty string when the path ends in a
                        // separator, which makes the check below fail and sends the game to the
                        // directory search.
                        var gameDirectoryName = Path.GetFileName(bethesdaGameData.Path);
                        // If file Exists using MGL file )
                        var defaultExe = mglGameData.DefaultFolderExe.Split(splitChars, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                        if (!string.IsNullOrEmpty(gameDirectoryName) && !string.IsNullOrEmpty(defaultExe) && gameDirectoryName.Equals(defaultExe))
                        {
                            var parentDirectory = Path.GetDirectoryName(bethesdaGameData.Path.TrimEnd(splitChars));
                            // The 64-bit components come first and the 32-bit ones are appended
                            // after them, so the first existing file in that order is chosen.
                            var componentDefaultFolders = Dependencies.GameSignatureHelper.GetComponents(mglGameData.DefaultFolderExe).ToList();
                            if (!string.IsNullOrEmpty(mglGameData.DefaultFolderExe32))
                            {
                                var components32 = Dependencies.GameSignatureHelper.GetComponents(mglGameData.DefaultFolderExe32);
                                if (components32.Any())
                                {
                                    componentDefaultFolders.AddRange(components32);
                                }
                            }

                            foreach (var component in componentDefaultFolders)
                            {
                                var exeToCheck = Path.Combine(parentDirectory, component.Trim(splitChars));
                                if (Dependencies.PathWrapper.FileExists(exeToCheck))
                                {
                                    exePath = exeToCheck;
                                    break;
                                }
                            }
                        }
                    }

                    // This fallback also runs when master list data exists but its folder did not
                    // match or none of its components existed.
                    if (string.IsNullOrEmpty(exePath) && Directory.Exists(bethesdaGameData.Path))
                    {
                        var topLevelExes = Directory.EnumerateFiles(bethesdaGameData.Path, "*.exe", SearchOption.TopDirectoryOnly).Where(f => { var fileName = Path.GetFileName(f); return !blackListedExes.Contains(fileName); }).ToList();
                        // Exactly one non-blacklisted exe at the top level is taken directly. With
                        // zero or several, all subdirectories are searched.
                        if (topLevelExes.Count == 1)
                        {
                            exePath = topLevelExes[0];
                        }
                        else
                        {
                            var allChildExes = Directory.EnumerateFiles(bethesdaGameData.Path, "*.exe", SearchOption.AllDirectories).Where(f => { var fileName = Path.GetFileName(f); return !blackListedExes.Contains(fileName); }).ToList();
                            if (allChildExes.Count == 1)
                            {
                                exePath = allChildExes[0];
                            }
                            else
                            {
                                // With several matches, the first one enumerated is used and the
                                // full list is kept for RunningExe. With none, exePath becomes
                                // null and the game is skipped below.
                                exePath = allChildExes.FirstOrDefault();
                                // handle incorrect selection
                                allPossibleExes = allChildExes;
                            }
                        }
                    }

                    // Master list games are checked for skipping before their settings are copied.
                    if (!string.IsNullOrEmpty(exePath) && Dependencies.PathWrapper.FileExists(exePath))
                    {
                        var gameSignature = new GameSignature();
                        if (mglGameData != null)
                        {
                            // Use community data
                            if (CanSkipGame(mglGameData, gameScanListData.UserGameList, gameScanListData.FoundGames))
                            {
                                continue;
                            }
                            gameSignature.CopyGameSignatureSettings(mglGameData);
                        }
                        else
                        {
                            // Create with basic params

                            var gameDirectoryName = Path.GetFileName(bethesdaGameData.Path);
                            // The GUID is derived from the source and folder name. If the master
                            // list already holds that GUID under a different source, it is rebuilt
                            // with that source.
                            var usedMasterGuid = CreateEntryGuid(GameSignature.GameSourceEx.BETHESDA, gameDirectoryName);
                            if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(usedMasterGuid, out GameSignature mglData) && mglData.SourceEx != GameSignature.GameSourceEx.BETHESDA)
                            {
                                usedMasterGuid = CreateEntryGuid(mglData.SourceEx, gameDirectoryName);
                            }

                            // Each GetOrAdd returns an existing mapping if there is one, and that
                            // result feeds the next call. Exe mappings are applied first and the
                            // launch URL last, so a URL already mapped to G makes G the final
                            // GUID.
                            usedMasterGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(exePath, usedMasterGuid);
                            if (allPossibleExes != null && allPossibleExes.Any())
                            {
                                // This is to remember the NB we ended up using everywhere
                                var possibleExesConcat = new StringBuilder();
                                for (var i = 0; i < allPossibleExes.Count; i++)
                                {
                                    usedMasterGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(allPossibleExes[i], usedMasterGuid);
                                    if (i != 0)
                                    {
                                        possibleExesConcat.Append("|");
                                    }
                                    // Each candidate's install path is replaced with "\" plus the
                                    // folder name, for example "C:\Bethesda\Game\bin\a.exe"
                                    // becomes "\Game\bin\a.exe". The candidates are joined with
                                    // "|" into RunningExe.
                                    allPossibleExes[i] = allPossibleExes[i].Replace(bethesdaGameData.Path, "\\" + gameDirectoryName);
                                    possibleExesConcat.Append(allPossibleExes[i]);
                                }
                                gameSignature.RunningExe = possibleExesConcat.ToString();
                            }
                            usedMasterGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchUrl].GetOrAdd(launchUrl, usedMasterGuid);

                            gameSignature.EntryGUID = usedMasterGuid;
                            // The skip check runs once the GUID is final, before the remaining
                            // fields are filled.
                            if (CanSkipGame(gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames))
                            {
                                continue;
                            }

                            gameSignature.SourceEx = GameSignature.GameSourceEx.BETHESDA;
                            gameSignature.DisplayName = bethesdaGameData.DisplayName;
                            gameSignature.LaunchUrl = launchUrl;
                            gameSignature.RegistryKey = bethesdaGameData.RegistryKey;
                            gameSignature.RegistryPathKeyName = bethesdaGameData.RegistryValue;
                            gameSignature.DisplayIconPath = bethesdaGameData.IconPath;
                            gameSignature.OverlayEnabled = "1";
                            gameSignature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                            gameSignature.MachineID = gameListAndSettingsManager.MachineId;

                            //Copy the Bethesda Game Icon instead of using the Default Bethesda Icon
                            if (Dependencies.PathWrapper.FileExists(bethesdaGameData.IconPath))
                            {
                                // The icon is named after the entry GUID. An icon that already
                                // exists is not copied again, and DisplayIconPath then keeps the
                                // Bethesda path. A failed copy is ignored and leaves that path as
                                // well.
                                var iconFileName = Path.Combine(iconFolder, gameSignature.EntryGUID.ToString() + ".ico");

                                if (!Dependencies.PathWrapper.FileExists(iconFileName))
                                {
                                    try
                                    {
                                        File.Copy(bethesdaGameData.IconPath, iconFileName);
                                        gameSignature.DisplayIconPath = iconFileName;
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }

                        // Both branches reach this call with the exe path that was resolved above.
                        AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, exePath, gameSignature, GameSignature.DetectMethod.BETHESDA_REGISTRY);
                    }
                }
            }

            bethesdaGames?.Clear();
            bethesdaGames = null;

            LogMessage("Finished Bethesda Search");
            var timeEnd = DateTime.Now;
            // The duration is the wall-clock difference between the two DateTime.Now readings.
            LogMessage($"Scan duration: It took {timeEnd.Subtract(timeStart).TotalSeconds} seconds to do Bethesda Search");
        }

        /// <summary>
        /// Loads blacklist.xml from the directory of the executing assembly, located through its
        /// unescaped CodeBase URI, as a case-insensitive set of exe file names. A null result or
        /// any exception leaves an empty set, so no executables are excluded.
        /// </summary>
        private void ReadBlackList()
        {
            try
            {
                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                var path = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path)), "blacklist.xml");
                var blackList = Dependencies.Serializers.XmlSerializer.DeserializePath<HashSet<string>>(path, false);

                if (blackList != null)
                {
                    blackListedExes = new HashSet<string>(blackList, StringComparer.CurrentCultureIgnoreCase);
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
