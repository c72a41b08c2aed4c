/*
 * Reads the Battle.net agent database, a JSON dictionary stored under the user application support
 * directory, and turns each installed product it lists into a found game with a resolved launch
 * executable. GetBattleNetData supplies the filtered entries. Scan then tries three sources for
 * the executable, in order: the master game list's default folder components under the install
 * directory, a recursive search for the default exe, and finally the agent's own launch paths.
 * Entries that match master list data copy its settings. Other entries get a GUID that is
 * reconciled through the shared BattleNetId and LaunchExe mappings in gameScanListData before
 * AddFoundGame records them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;
namespace Ixtelin.GameManagerServiceLib
{
    [ExcludeGameScanningStrategy]
    [GameScanStrategyPriority(ScanPriority.Lower)]
    public class GameScannerStrategyBattleNetSearch : GameScannerStrategyBase
    {
        /// <summary>
        /// Relative path that GetBattleNetData combines with the user application support
        /// directory.
        /// </summary>
        private static readonly string BattleNetAgentDb = @"Battle.net\Agent\agent.db";
        /// <summary>
        /// Only agent database keys that start with this prefix are treated as games.
        /// </summary>
        private static readonly string GameStartTag = @"/game/";
        /// <summary>
        /// These keys start with the game prefix but are excluded by exact, case-sensitive match in
        /// GetBattleNetData.
        /// </summary>
        private HashSet<string> blacklistedBattleNetGames = new HashSet<string>()
        {
            "/game/battle.net",
            "/game/agent",
            "/game/client"
        };

        public GameScannerStrategyBattleNetSearch(IGameScannerStrategyDependencies dependencies)
            : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager,
                                    IGameScanListData gameScanListData,
                                    ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
                                    string userId)
        {
            LogMessage("Starting BattleNet Search");

            // The base implementation returns an empty list rather than throwing when the file is
            // missing or unreadable, so only emptiness is tested here.
            var battleNetAgentData = GetBattleNetData();
            if (battleNetAgentData.Any())
            {
                // Master list entries are keyed by SourceExId, which holds the Battle.net product
                // code. Entries without an id are left out, and a later entry with the same id
                // overwrites an earlier one.
                var battleNetMglDictionary = new Dictionary<string, GameSignature>();
                foreach (var game in gameListAndSettingsManager.MasterGameListDictionary.Values.Where(g => g.SourceEx == GameSignature.GameSourceEx.BATTLENET))
                {
                    if (!string.IsNullOrEmpty(game.SourceExId))
                    {
                        battleNetMglDictionary[game.SourceExId] = game;
                    }
                }

                // Product-to-GUID mapping, used below both to detect products that are already
                // found and to keep the GUID stable for new entries.
                var battleNetGuidMappings = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.BattleNetId];

                foreach (var battleNetGameData in battleNetAgentData)
                {
                    // The stop flag is checked before each entry, so a stop takes effect between
                    // entries and keeps the games already added.
                    if (GetStopScanFlag())
                    {
                        break;
                    }

                    try
                    {
                        // A product whose mapped GUID is already in FoundGames is skipped without
                        // resolving any path.
                        if (battleNetGuidMappings.TryGetValue(battleNetGameData.Resource.GameData.Product, out Guid gameGuid) &&
                            gameScanListData.FoundGames.TryGetValue(gameGuid, out GameSignature launcherGame))
                        {
                            continue;
                        }

                        var gameResourceInstallDir = battleNetGameData.Resource.GameData.InstallDir;

                        // Entries with no install directory, or a directory that no longer exists,
                        // are dropped without trying any fallback.
                        if (!string.IsNullOrEmpty(gameResourceInstallDir) && Directory.Exists(gameResourceInstallDir))
                        {
                            string exePath = null;
                            GameSignature mglGameData = null;
                            if (battleNetMglDictionary.TryGetValue(battleNetGameData.Resource.GameData.Product, out mglGameData) && mglGameData != null)
                            {
                                var componentDefaultFolders = new List<string>();
                                // Each component of the master list default folder exe is resolved
                                // against the agent's install directory; the first resulting path
                                // that exists wins.
                                foreach (var component in GetComponents(Dependencies.GameSignatureHelper.GetDefaultFolderExeArchIndependent(mglGameData)))
                                {
                                    componentDefaultFolders.Add(Dependencies.GameSignatureHelper.GetAdjustedVariablePath(gameResourceInstallDir, component, false));
                                }

                                exePath = componentDefaultFolders.FirstOrDefault(File.Exists);

                                if (string.IsNullOrEmpty(exePath))
                                {
                                    var defaultExe = Dependencies.GameSignatureHelper.GetDefaultExeArchIndependent(mglGameData);
                                    // The default exe name is used as a search pattern across all
                                    // subdirectories. When several files match, the one created
                                    // most recently is taken.
                                    var exePathEstimate = Directory.EnumerateFiles(gameResourceInstallDir, defaultExe, SearchOption.AllDirectories).OrderByDescending(File.GetCreationTimeUtc).FirstOrDefault();

                                    if (!string.IsNullOrEmpty(exePathEstimate) && File.Exists(exePathEstimate))
                                    {
                                        try
                                        {
                                            // Going through Uri.LocalPath and GetFullPath
                                            // normalises the path. If that throws, exePath stays
                                            // null, so the agent launch paths below are used
                                            // instead of the estimate.
                                            exePath = Path.GetFullPath(new Uri(exePathEstimate).LocalPath);
                                        }
                                        catch (Exception e)
                                        {
                                            LogMessage(string.Format("Canonizing path failed so using it as is: {0} - {1}", exePathEstimate, e.Message));
                                        }
                                    }
                                }
                            }

                            if (string.IsNullOrEmpty(exePath))
                            {
                                // Leading slashes are trimmed so Path.Combine does not treat the
                                // launch path as rooted and drop the install directory. For
                                // example, InstallDir "C:\Games\X" with LaunchPath "\X.exe" gives
                                // "C:\Games\X\X.exe".
                                string defaultLaunchPathForCurrentOs = !string.IsNullOrEmpty(battleNetGameData.Resource.GameData.LaunchPath) ? Path.Combine(battleNetGameData.Resource.GameData.InstallDir, battleNetGameData.Resource.GameData.LaunchPath.TrimStart(new[] { '\\', '/' })) : string.Empty;
                                string defaultLaunchPath64 = !string.IsNullOrEmpty(battleNetGameData.Resource.GameData.LaunchPath64) ? Path.Combine(battleNetGameData.Resource.GameData.InstallDir, battleNetGameData.Resource.GameData.LaunchPath64.TrimStart(new[] { '\\', '/' })) : string.Empty;
                                if (!string.IsNullOrEmpty(defaultLaunchPathForCurrentOs))
                                {
                                    try
                                    {
                                        // On failure the uncanonised combined path is kept and
                                        // still used.
                                        defaultLaunchPathForCurrentOs = Path.GetFullPath(new Uri(defaultLaunchPathForCurrentOs).LocalPath);
                                    }
                                    catch (Exception e)
                                    {
                                        LogMessage(string.Format("Canonizing path failed so using it as is: {0} - {1}", defaultLaunchPathForCurrentOs, e.Message));
                                    }
                                }
                                if (!string.IsNullOrEmpty(defaultLaunchPath64))
                                {
                                    try
                                    {
                                        defaultLaunchPath64 = Path.GetFullPath(new Uri(defaultLaunchPath64).LocalPath);
                                    }
                                    catch (Exception e)
                                    {
                                        LogMessage(string.Format("Canonizing path failed so using it as is: {0} - {1}", defaultLaunchPath64, e.Message));
                                    }
                                }


                                // The 64-bit path is chosen only on a 64-bit OS and only when the
                                // agent supplies one. Otherwise the plain launch path is used,
                                // even if it is empty.
                                if (Environment.Is64BitOperatingSystem && !string.IsNullOrEmpty(defaultLaunchPath64))
                                {
                                    exePath = defaultLaunchPath64;
                                }
                                else
                                {
                                    exePath = defaultLaunchPathForCurrentOs;
                                }
                            }
                            // An empty or missing path fails this check, so the entry is silently
                            // not added.
                            if (File.Exists(exePath))
                            {
                                // These overlay values are set before either branch below. The
                                // branch without master list data keeps them as they are.
                                var gsToAdd = new GameSignature
                                {
                                    OverlayEnabled = "1",
                                    OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE
                                };

                                if (mglGameData != null)
                                {
                                    // Use community data
                                    gsToAdd.CopyGameSignatureSettings(mglGameData);
                                }
                                else
                                {
                                    // Create with basic params
                                    gsToAdd.SourceExId = battleNetGameData.Resource.GameData.Product;
                                    var displayName = GetCorrectDisplayName(exePath);
                                    if (!string.IsNullOrEmpty(displayName))
                                    {
                                        // Trademark and registered signs are stripped, so the
                                        // EgidNameGuids lookup uses the bare name.
                                        if (displayName.Contains("™") || displayName.Contains("®"))
                                        {
                                            displayName = displayName.Replace("™", string.Empty).Replace("®", string.Empty);
                                        }
                                    }

                                    Guid gameSignatureGuid;

                                    // A known GUID for the display name is reused; if there is no
                                    // name or no match, a fresh random GUID is made.
                                    if (string.IsNullOrEmpty(displayName) || !gameScanListData.EgidNameGuids.TryGetValue(displayName, out gameSignatureGuid))
                                    {
                                        gameSignatureGuid = Guid.NewGuid();
                                    }
                                    // Only a product that is already mapped changes the GUID here:
                                    // GetOrAdd then returns the existing mapping. Unmapped
                                    // products are not added to this table.
                                    if (gameScanListData.SpecialGuidMappings[GameScanGuidMapping.BattleNetId].ContainsKey(gsToAdd.SourceExId))
                                    {
                                        gameSignatureGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.BattleNetId].GetOrAdd(gsToAdd.SourceExId, gameSignatureGuid);
                                    }

                                    // Returns the GUID already recorded for this exe if there is
                                    // one; otherwise it records gameSignatureGuid.
                                    var usedGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(exePath, gameSignatureGuid);

                                    gsToAdd.EntryGUID = gameSignatureGuid;
                                    gsToAdd.DisplayName = displayName;
                                    gsToAdd.Manufacturer = "Blizzard Entertainment";
                                    gsToAdd.SourceEx = GameSignature.GameSourceEx.BATTLENET;

                                    // If the exe was already mapped to another GUID, the mapping
                                    // is switched to this signature's GUID, but only while it
                                    // still holds usedGuid. For example, an exe mapped to A with
                                    // signature GUID G ends up mapped to G.
                                    if (usedGuid != gameSignatureGuid)
                                    {
                                        gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].TryUpdate(exePath, gameSignatureGuid, usedGuid);
                                    }
                                }

                                // Entries rejected by CanSkipGame against the user list and found
                                // games are not passed to AddFoundGame.
                                if (CanSkipGame(gsToAdd, gameScanListData.UserGameList, gameScanListData.FoundGames))
                                {
                                    continue;
                                }

                                AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, exePath, gsToAdd, GameSignature.DetectMethod.BATTLENET_AGENT_DB);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure in one entry is only logged; the loop moves on to the next
                        // product.
                        LogMessageFormat("Failed to extract launch path from BattleNetData: {0}", e.Message);
                    }
                }

                battleNetMglDictionary?.Clear();
                battleNetMglDictionary = null;
            }

            battleNetAgentData?.Clear();
            battleNetAgentData = null;

            LogMessage("Finished BattleNet Search");

        }

        #region Protected virtuals
        /// <summary>
        /// Deserialises the agent database into a key-to-data dictionary and returns the values
        /// whose key has the game prefix, is not excluded, and has a non-null value and Resource.
        /// Resource.GameData itself is not checked here. A missing file gives an empty list, and so
        /// does any exception, because the partial list is replaced in the catch. The method is
        /// virtual, so Scan can be given other data.
        /// </summary>
        protected virtual List<BattleNetData> GetBattleNetData()
        {
            var gameList = new List<BattleNetData>();
            try
            {
                var battleNetAgentDbPath = Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(), BattleNetAgentDb);
                if (File.Exists(battleNetAgentDbPath))
                {
                    var allBattleNetGames = Dependencies.Serializers.JsonSerializer.DeserializePath<Dictionary<string, BattleNetData>>(battleNetAgentDbPath);
                    if (allBattleNetGames != null)
                    {
                        foreach (var battleNetGame in allBattleNetGames)
                        {
                            if (battleNetGame.Key.StartsWith(GameStartTag) && !blacklistedBattleNetGames.Contains(battleNetGame.Key) &&
                                    battleNetGame.Value != null && battleNetGame.Value.Resource != null)
                            {
                                gameList.Add(battleNetGame.Value);
                            }
                        }
                    }
                }
                else
                {
                    LogMessage("Battle.NET agent.db file does not exist.");
                }
            }
            catch (Exception e)
            {
                LogMessageFormat("Error getting list of Battle.NET games: {0}", e.Message);
                gameList = new List<BattleNetData>();
            }

            return gameList;
        }

        /// <summary>
        /// Picks a display name from the file's version resource. FileDescription is used first and
        /// ProductName second, each only if it does not contain "SETUP" in any letter case.
        /// InternalName comes next, then the file name without its extension. For example,
        /// FileDescription "Game Setup" falls through to ProductName. A missing file gives an empty
        /// string.
        /// </summary>
        protected virtual string GetCorrectDisplayName(string filePath)
        {
            var name = string.Empty;
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                if (!string.IsNullOrEmpty(fileVersionInfo.FileDescription) && !fileVersionInfo.FileDescription.ToUpper().Contains("SETUP"))
                {
                    name = fileVersionInfo.FileDescription;
                }
                else if (!string.IsNullOrEmpty(fileVersionInfo.ProductName) && !fileVersionInfo.ProductName.ToUpper().Contains("SETUP"))
                {
                    name = fileVersionInfo.ProductName; // Product Name
                }
                else if (!string.IsNullOrEmpty(fileVersionInfo.InternalName))
                {
                    name = fileVersionInfo.InternalName;
                }
                else
                {
                    name = Path.GetFileNameWithoutExtension(filePath);
                }
            }
            return name;
        }

        #endregion
    }
}
