/*
 * Decides whether a manually added game came from Battle.net by parsing the newest agent log files
 * under the common application data folder. GetBattleNetData passes up to LimitLogFiles logs,
 * oldest first, through the injected parser, sharing one product-install dictionary across all of
 * them. It keeps the first entry seen per install directory and returns at most LimitItems
 * entries, with the latest additions first. VerifyGameSource matches the signature's launch
 * executable against each entry's install directory joined with its 32-bit, then its 64-bit,
 * relative binary path. It returns BATTLENET on the first match and the current source otherwise.
 * GetBattleNetData is virtual, so a subclass can supply the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedBattleNetSourceV2 : IManuallyAddedSource
    {
        #region Fields

        /// <summary>
        /// Cap on games returned by GetBattleNetData. It is applied after the final reversal, so
        /// the most recently added entries are the ones kept.
        /// </summary>
        private const int LimitItems = 20;
        /// <summary>
        /// Only this many of the most recently written Agent-*.log files are parsed.
        /// </summary>
        private const int LimitLogFiles = 3;
        private static readonly string BattleNetAgentFolder = @"Battle.net\Agent";

        private readonly IBattleNetAgentLogParser battleNetAgentLogParser;
        private readonly ILog logger;

        /// <summary>
        /// Compared with each entry's Product ignoring case, so products named "BNA" or "Agent" are
        /// also dropped.
        /// </summary>
        private HashSet<string> blacklistedBattleNetGames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase)
            {"bna", "agent"};

        #endregion

        public ManuallyAddedBattleNetSourceV2(IBattleNetAgentLogParser battleNetAgentLogParser, ILog logger)
        {
            this.battleNetAgentLogParser = battleNetAgentLogParser;
            this.logger = logger;
        }

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var battleNetGameDatas = GetBattleNetData();

            foreach (var battleNetData in battleNetGameDatas)
            {
                // The 32-bit relative path is tried before RelativePath64. A match on either one
                // ends the search.
                if (!String.IsNullOrEmpty(battleNetData.InstallDir) && !String.IsNullOrEmpty(battleNetData.Binaries.Game.RelativePath))
                {
                    // Leading separators are trimmed because Path.Combine would otherwise return a
                    // rooted relative path alone and drop InstallDir.
                    var launchPath = Path.Combine(battleNetData.InstallDir, battleNetData.Binaries.Game.RelativePath.TrimStart('\\', '/'));
                    // Normalizes the path through Uri.LocalPath and GetFullPath, so separators and
                    // ".." segments do not break the comparison.
                    launchPath = Path.GetFullPath(new Uri(launchPath).LocalPath);

                    if (gameSignature.LaunchExe.Equals(launchPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        newSource = GameSignature.GameSourceEx.BATTLENET;
                        break;
                    }
                }

                if (!String.IsNullOrEmpty(battleNetData.InstallDir) && !String.IsNullOrEmpty(battleNetData.Binaries.Game.RelativePath64))
                {
                    var launchPath = Path.Combine(battleNetData.InstallDir, battleNetData.Binaries.Game.RelativePath64.TrimStart('\\', '/'));
                    launchPath = Path.GetFullPath(new Uri(launchPath).LocalPath);

                    // A 64-bit mismatch continues with the next entry. A match falls through to
                    // set BATTLENET.
                    if (!gameSignature.LaunchExe.Equals(launchPath, StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    newSource = GameSignature.GameSourceEx.BATTLENET;
                    break;
                }
            }

            return newSource;
        }

        /// <summary>
        /// Collects game entries from the newest agent logs, removes duplicates by install
        /// directory, and reverses the order. On any exception the result is empty before the
        /// LimitItems cut.
        /// </summary>
        protected virtual List<BattleNetGameDataV2> GetBattleNetData()
        {
            var result = new List<BattleNetGameDataV2>();
            // Install directories already accepted, compared ignoring case. A game reported by
            // several logs is kept once, and its first occurrence, from the oldest parsed log,
            // wins.
            var installPathSet = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // The same instance goes to every ParseLog call, so whatever the parser records while
            // reading an older log is visible while it parses newer ones.
            var productInstalledSinceDictionary = new ConcurrentDictionary<string, DateTime>(StringComparer.CurrentCultureIgnoreCase);

            try
            {
                var battleNetAgentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), BattleNetAgentFolder);

                if (Directory.Exists(battleNetAgentPath))
                {
                    // Searches subfolders as well and keeps the LimitLogFiles newest by last write
                    // time. With five logs, only the three newest are parsed.
                    var allLogFiles = Directory.EnumerateFiles(battleNetAgentPath, "Agent-*.log", SearchOption.AllDirectories)
                                               .OrderByDescending(File.GetLastWriteTimeUtc)
                                               .Take(LimitLogFiles)
                                               .ToList();

                    // Flips the list to oldest-first, so entries from older logs are added before
                    // newer ones.
                    allLogFiles.Reverse();

                    foreach (var logFile in allLogFiles)
                    {
                        // Skips a file that disappeared between enumeration and parsing.
                        if (!String.IsNullOrEmpty(logFile) && File.Exists(logFile))
                        {
                            var battleNetGameDatas = battleNetAgentLogParser.ParseLog(logFile, productInstalledSinceDictionary);

                            if (battleNetGameDatas != null)
                            {
                                foreach (var battleNetGameData in battleNetGameDatas)
                                {
                                    // Rejects null, blacklisted, binary-less and directory-less
                                    // entries, and any install directory already taken. Binaries
                                    // must be non-null because VerifyGameSource reads
                                    // Binaries.Game.
                                    if (battleNetGameData != null &&
                                        !blacklistedBattleNetGames.Contains(battleNetGameData.Product)
                                        && battleNetGameData.Binaries != null
                                        && !String.IsNullOrEmpty(battleNetGameData.InstallDir)
                                        && !installPathSet.Contains(battleNetGameData.InstallDir))
                                    {
                                        result.Add(battleNetGameData);
                                        installPathSet.Add(battleNetGameData.InstallDir);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.logger.Debug("Battle.NET Agent folder does not exist.");
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error getting list of Battle.NET games: {0}", e.Message);
                // Discards entries gathered before the failure, so no partial list is returned.
                result = new List<BattleNetGameDataV2>();
            }

            // Puts later additions first. For example, entries A, B, C added in that order become
            // C, B, A before Take keeps the first LimitItems.
            result.Reverse();

            return result.Take(LimitItems).ToList();
        }
    }
}
