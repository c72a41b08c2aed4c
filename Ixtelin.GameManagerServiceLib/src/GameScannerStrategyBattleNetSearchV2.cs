/*
 * Finds installed Battle.net games by reading up to three recent agent log files from the shared
 * Battle.net Agent folder and turning each logged product into a found game. GetBattleNetData
 * parses the logs through the injected log parser, filters entries, removes duplicates by install
 * directory and caps the list at 20. Scan then resolves each entry's executable under its install
 * dir. It either copies master-list settings or builds a basic signature whose GUID is reconciled
 * through the shared BattleNetId and LaunchExe mappings, and AddFoundGame records the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;
namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// V2 reads agent log files instead of agent.db and runs at Low priority.
    /// </summary>
    [GameScanStrategyPriority(ScanPriority.Low)]
    public class GameScannerStrategyBattleNetSearchV2 : GameScannerStrategyBase
    {
        /// <summary>
        /// Upper bound on the entries GetBattleNetData returns; for example, 25 collected entries
        /// are cut to 20.
        /// </summary>
        private const int LimitItems = 20;
        /// <summary>
        /// Number of newest Agent-*.log files read on each scan.
        /// </summary>
        private const int LimitLogFiles = 3;

        /// <summary>
        /// Joined under the Shared folder beside the user profile to form the directory searched
        /// for agent logs.
        /// </summary>
        private static readonly string BattleNetAgentFolder = @"Battle.net/Agent";
        /// <summary>
        /// Product codes are matched case-insensitively here, unlike V1's exact key match.
        /// </summary>
        private HashSet<string> blacklistedBattleNetGames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
        {
            "bna",
            "agent",
            "clnt"
        };

        public GameScannerStrategyBattleNetSearchV2(IGameScannerStrategyDependencies dependencies)
            : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager,
                                    IGameScanListData gameScanListData,
                                    ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
                                    string userId)
        {
            LogMessage("Starting BattleNet V2 Search");

            // Never null: GetBattleNetData returns an empty list on error or when the folder is
            // missing, which skips the rest of the scan.
            var battleNetAgentData = GetBattleNetData();
            if (battleNetAgentData.Any())
            {
                // Master-list entries from Battle.net are matched to agent products by SourceExId.
                var battleNetMglDictionary = new Dictionary<string, GameSignature>(StringComparer.CurrentCultureIgnoreCase);
                // Because the dictionary ignores case, SourceExId "abc" matches product "ABC"; a
                // later master entry with the same id replaces the earlier one.
                foreach (var game in gameListAndSettingsManager.MasterGameListDictionary.Values.Where(g => g.SourceEx == GameSignature.GameSourceEx.BATTLENET))
                {
                    if (!string.IsNullOrEmpty(game.SourceExId))
                    {
                        battleNetMglDictionary[game.SourceExId] = game;
                    }
                }

                // This indexing sits outside the per-game try block, so scan data with no
                // BattleNetId mapping makes Scan throw; the same mapping is extended with GetOrAdd
                // further down.
                var battleNetGuidMappings = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.BattleNetId];

                foreach (var battleNetGameData in battleNetAgentData)
                {
                    // Checked once per entry, so a stop request ends the scan between games, never
                    // partway through one.
                    if (GetStopScanFlag())
                    {
                        break;
                    }

                    try
                    {
                        // A product already mapped to a GUID that another strategy has recorded as
                        // found is skipped, so the same game is not added twice.
                        if (battleNetGuidMappings.TryGetValue(battleNetGameData.Product, out Guid gameGuid) &&
                            gameScanListData.FoundGames.ContainsKey(gameGuid))
                        {
                            continue;
                        }

                        // Entries with no game binary record, or whose install dir no longer
                        // exists on disk, are treated as stale.
                        if (battleNetGameData.Binaries.Game == null || !Directory.Exists(battleNetGameData.InstallDir))
                        {
                            continue;
                        }

                        // The 64-bit binary is preferred on a 64-bit OS when the agent recorded one.
                        var relativePath = Environment.Is64BitOperatingSystem && !string.IsNullOrEmpty(battleNetGameData.Binaries.Game.RelativePath64)
                            ? battleNetGameData.Binaries.Game.RelativePath64
                            : battleNetGameData.Binaries.Game.RelativePath;
                        // When both recorded relative paths are empty there is nothing to launch,
                        // so the entry is skipped.
                        if (string.IsNullOrEmpty(relativePath))
                        {
                            continue;
                        }

                        // Leading slashes are trimmed because Path.Combine would treat a rooted
                        // relative path as absolute and drop InstallDir; GetFullPath then
                        // normalises segments such as "..".
                        var exePath = Path.GetFullPath(Path.Combine(battleNetGameData.InstallDir, relativePath.TrimStart('\\', '/')));
                        // A directory is accepted as well as a file; the display-name fallback
                        // below covers the directory case.
                        if (!File.Exists(exePath) && !Directory.Exists(exePath))
                        {
                            continue;
                        }

                        var gsToAdd = new GameSignature
                        {
                            OverlayEnabled = "1",
                            OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE
                        };

                        // When the product is in the master list, its settings are copied and none
                        // of the GUID mappings below are touched.
                        if (battleNetMglDictionary.TryGetValue(battleNetGameData.Product, out GameSignature mglGameData))
                        {
                            gsToAdd.CopyGameSignatureSettings(mglGameData);
                        }
                        else
                        {
                            gsToAdd.SourceExId = battleNetGameData.Product;
                            var displayName = GetCorrectDisplayName(exePath);
                            // GetCorrectDisplayName returns empty for a path that is not a file,
                            // such as a directory, so the name comes from the last segment without
                            // its extension, e.g. "Foo.app" gives "Foo".
                            if (string.IsNullOrEmpty(displayName))
                            {
                                displayName = Path.GetFileNameWithoutExtension(exePath);
                            }

                            // A name already known in EgidNameGuids reuses its GUID; otherwise a
                            // new one is generated.
                            if (!gameScanListData.EgidNameGuids.TryGetValue(displayName, out Guid gameSignatureGuid))
                            {
                                gameSignatureGuid = Guid.NewGuid();
                            }

                            // An existing BattleNetId mapping for the product overrides the
                            // name-derived GUID; when none exists, this GUID is stored so later
                            // lookups for the product return it.
                            gameSignatureGuid = battleNetGuidMappings.GetOrAdd(gsToAdd.SourceExId, gameSignatureGuid);
                            // GetOrAdd returns the GUID already bound to this exe path if another
                            // entry registered it first.
                            var usedGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(exePath, gameSignatureGuid);
                            // On a mismatch the exe is rebound to this game's GUID; TryUpdate
                            // replaces the value only if it still equals usedGuid.
                            if (usedGuid != gameSignatureGuid)
                            {
                                gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].TryUpdate(exePath, gameSignatureGuid, usedGuid);
                            }

                            gsToAdd.EntryGUID = gameSignatureGuid;
                            gsToAdd.DisplayName = displayName;
                            gsToAdd.Manufacturer = "Blizzard Entertainment";
                            gsToAdd.SourceEx = GameSignature.GameSourceEx.BATTLENET;
                        }

                        // CanSkipGame is checked against both the user game list and FoundGames
                        // before the game is added.
                        if (CanSkipGame(gsToAdd, gameScanListData.UserGameList, gameScanListData.FoundGames))
                        {
                            continue;
                        }

                        AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, exePath, gsToAdd, GameSignature.DetectMethod.BATTLENET_AGENT_DB_V2);
                    }
                    catch (Exception e)
                    {
                        // A failure for one entry is logged, and the loop moves on to the next
                        // entry.
                        LogMessageFormat("Failed to extract launch path from BattleNetDataV2: {0}", e.Message);
                    }
                }
            }

            LogMessage("Finished BattleNet V2 Search");
        }

        /// <summary>
        /// Builds the list with the oldest of the selected logs parsed first, then reverses it so
        /// entries from newer logs and later lines come first before the cap.
        /// </summary>
        protected virtual List<BattleNetGameDataV2> GetBattleNetData()
        {
            var result = new List<BattleNetGameDataV2>();
            // Install dirs are tracked case-insensitively across all parsed logs, so "C:\Games\X"
            // and "c:\games\x" count as one game.
            var includedInstallDir = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // The log parser's interface takes a concurrent dictionary.
            var concurrentHashtable = new ConcurrentDictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                //Battle net operates under a different application context, its better to locate the Shared folder and be able to read all the log files
                var sharedFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "../Shared/"), BattleNetAgentFolder);
                // A missing Agent folder is only logged, which leaves the list empty.
                if (Directory.Exists(sharedFolder)) //PATH: $HOME/../Shared/Battle.net/Agent
                {
                    // Only the three most recently written logs are read, e.g. five logs yield the
                    // newest three.
                    var agentLogs = Directory.EnumerateFiles(sharedFolder, "Agent-*.log", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).Take(LimitLogFiles).ToList();

                    // Game with latest write time will have its log parsed last so the order of priority will be on the recent log files. 
                    agentLogs.Reverse();

                    // After the reversal above, logs are walked oldest to newest; for example,
                    // logs last written at times 1, 2 and 3 are parsed in that order.
                    foreach (var latestLog in agentLogs)
                    {
                        //check if this Battle.net agent latest log file exist
                        if (!string.IsNullOrEmpty(latestLog) && File.Exists(latestLog))
                        {
                            //parse the latest log and parse the batch one per game unique data  
                            var agentLogData = Dependencies.BattleNetAgentLogParser.ParseLog(latestLog, concurrentHashtable);
                            // A null parse result skips that log without ending the loop.
                            if (agentLogData != null)
                            {
                                foreach (var battleNetGameData in agentLogData)
                                {
                                    // An entry is dropped when it is null, its product code is
                                    // blacklisted, it has no Binaries, or its InstallDir is empty;
                                    // Scan relies on Binaries being non-null.
                                    if (battleNetGameData != null && !blacklistedBattleNetGames.Contains(battleNetGameData.Product) &&
                                        battleNetGameData.Binaries != null && !string.IsNullOrEmpty(battleNetGameData.InstallDir))
                                    {
                                        // The first log to claim an install dir keeps its entry;
                                        // later duplicates are dropped.
                                        if (includedInstallDir.Add(battleNetGameData.InstallDir))
                                        {
                                            result.Add(battleNetGameData);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogMessage("Battle.NET Agent folder does not exist.");
                }
            }
            catch (Exception e)
            {
                LogMessageFormat("Error getting list of Battle.NET games: {0}", e.Message);
                // Partial results are discarded, so callers see all entries or none.
                result = new List<BattleNetGameDataV2>();
            }

            // Reversal puts later-added entries first before capping at 20, so a game beyond the
            // cap is never returned.
            result.Reverse();
            return result.Take(LimitItems).ToList();
        }

        /// <summary>
        /// Tries FileDescription, then ProductName, rejecting either if its upper-case form
        /// contains "SETUP", then InternalName, then the file name; e.g. a description of "Foo
        /// Setup" falls through to ProductName.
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
            // Empty only when the path is empty or not an existing file.
            return name;
        }

    }
}
