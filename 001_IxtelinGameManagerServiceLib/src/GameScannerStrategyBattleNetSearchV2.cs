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
        private const int LimitItems = 20;
        private const int LimitLogFiles = 3;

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

        protected virtual List<BattleNetGameDataV2> GetBattleNetData()
        {
            var result = new List<BattleNetGameDataV2>();
            var includedInstallDir = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Passed to the log parser, which may read and write it from several threads, hence
            // the concurrent dictionary.
            var concurrentHashtable = new ConcurrentDictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);
            try
            {
                //Battle net operates under a different application context, its better to locate the Shared folder and be able to read all the log files
                var sharedFolder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "../Shared/"), BattleNetAgentFolder);
                if (Directory.Exists(sharedFolder)) //PATH: $HOME/../Shared/Battle.net/Agent
                {
                    // Only the three most recently written logs are read, e.g. five logs yield the
                    // newest three.
                    var agentLogs = Directory.EnumerateFiles(sharedFolder, "Agent-*.log", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).Take(LimitLogFiles).ToList();

                    // Game with latest write time will have its log parsed last so the order of priority will be on the recent log files. 
                    agentLogs.Reverse();

                    Parallel.ForEach(agentLogs, latestLog =>
                    {
                        //check if this Battle.net agent latest log file exist
                        if (!string.IsNullOrEmpty(latestLog) && File.Exists(latestLog))
                        {
                            //parse the latest log and parse the batch one per game unique data  
                            var agentLogData = Dependencies.BattleNetAgentLogParser.ParseLog(latestLog, concurrentHashtable);
                            if (agentLogData != null)
                            {
                                foreach (var battleNetGameData in agentLogData)
                                {
                                    if (battleNetGameData != null && !blacklistedBattleNetGames.Contains(battleNetGameData.Product) &&
                                        battleNetGameData.Binaries != null && !string.IsNullOrEmpty(battleNetGameData.InstallDir))
                                    {
                                        bool isNewInstallDir;
                                        // The first log to claim an install dir keeps its entry;
                                        // later duplicates are dropped, with HashSet access
                                        // serialised by the lock.
                                        lock (includedInstallDir)
                                        {
                                            isNewInstallDir = includedInstallDir.Add(battleNetGameData.InstallDir);
                                        }
                                        if (isNewInstallDir)
                                        {
                                            lock (result)
                                            {
                                                result.Add(battleNetGameData);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    });
                }
                else
                {
                    LogMessage("Battle.NET Agent folder does not exist.");
                }
            }
            catch (Exception e)
            {
                LogMessageFormat("Error getting list of Battle.NET games: {0}", e.Message);
                result = new List<BattleNetGameDataV2>();
            }

            // Reversal puts later-added entries first before capping at 20, so a game beyond the
            // cap is never returned.
            result.Reverse();
            return result.Take(LimitItems).ToList();
        }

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

    }
}
