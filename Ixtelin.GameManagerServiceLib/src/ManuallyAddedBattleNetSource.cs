/*
 * Decides whether a manually added game was installed through Battle.net. It reads the agent
 * database as JSON and compares the signature's launch executable against each listed game's
 * install directory joined with its 32-bit or 64-bit launch path. GetBattleNetData filters the
 * deserialized dictionary down to game entries. VerifyGameSource walks them and returns BATTLENET
 * on the first case-insensitive path match, otherwise the signature's current source. Read
 * failures are logged and treated as an empty game list, so a missing or unreadable database does
 * not throw out of VerifyGameSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedBattleNetSource : IManuallyAddedSource
    {
        #region Fields

        /// <summary>
        /// Combined with GMSUtil.GetUserApplicationSupportDirectory on every GetBattleNetData call,
        /// so the file is re-read for each verification.
        /// </summary>
        private static readonly string BattleNetAgentDb = @"Battle.net\Agent\agent.db";
        private static readonly string GameStartTag = "/game/"; // Real game entry always starts with this

        private readonly IJsonSerializer jsonSerializer;
        private readonly ILog logger;

        /// <summary>
        /// Uses the default ordinal comparer, so only this exact lowercase key is excluded. The key
        /// passes the GameStartTag prefix check and would otherwise be treated as a game.
        /// </summary>
        private HashSet<string> blacklistedBattleNetGames = new HashSet<string>() {"/game/battle.net"};

        #endregion

        public ManuallyAddedBattleNetSource(IJsonSerializer jsonSerializer, ILog logger)
        {
            this.jsonSerializer = jsonSerializer;
            this.logger = logger;
        }

        /// <summary>
        /// Never modifies the signature. Only the returned value signals a match, and the caller
        /// compares it with the signature's existing source.
        /// </summary>
        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            // Without a launch executable there is nothing to compare, so the current source is
            // returned before the database is read.
            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var battleNetGameDatas = GetBattleNetData();

            foreach (var battleNetData in battleNetGameDatas)
            {
                // If the 32-bit path is present but does not match, the 64-bit path is compared.
                if (!String.IsNullOrEmpty(battleNetData.Resource.GameData.InstallDir) && !String.IsNullOrEmpty(battleNetData.Resource.GameData.LaunchPath))
                {
                    // Leading separators are trimmed because Path.Combine returns a rooted second
                    // argument alone. For example, InstallDir C:\Games\X with LaunchPath \x.exe
                    // would otherwise give \x.exe instead of C:\Games\X\x.exe.
                    var launchPath = Path.Combine(battleNetData.Resource.GameData.InstallDir, battleNetData.Resource.GameData.LaunchPath.TrimStart('\\', '/'));
                    // Converting through Uri.LocalPath and GetFullPath normalizes separators and
                    // resolves segments such as "..", so formatting differences do not defeat the
                    // string comparison.
                    launchPath = Path.GetFullPath(new Uri(launchPath).LocalPath);

                    if (gameSignature.LaunchExe.Equals(launchPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        newSource = GameSignature.GameSourceEx.BATTLENET;
                        break;
                    }
                }

                if (!String.IsNullOrEmpty(battleNetData.Resource.GameData.InstallDir) && !String.IsNullOrEmpty(battleNetData.Resource.GameData.LaunchPath64))
                {
                    var launchPath = Path.Combine(battleNetData.Resource.GameData.InstallDir, battleNetData.Resource.GameData.LaunchPath64.TrimStart('\\', '/'));
                    launchPath = Path.GetFullPath(new Uri(launchPath).LocalPath);

                    // A 64-bit mismatch moves on to the next entry. A match falls through to set
                    // BATTLENET.
                    if (!gameSignature.LaunchExe.Equals(launchPath, StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    newSource = GameSignature.GameSourceEx.BATTLENET;
                    break;
                }
            }

            return newSource;
        }

        /// <summary>
        /// Returns the database entries whose keys look like games, in dictionary enumeration
        /// order. On any exception the result is an empty list.
        /// </summary>
        private List<BattleNetData> GetBattleNetData()
        {
            List<BattleNetData> result = new List<BattleNetData>();

            try
            {
                var battleNetDbPath = Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(), BattleNetAgentDb);
                
                if (File.Exists(battleNetDbPath))
                {
                    // The whole file is read as one JSON object keyed by entry name. A null result
                    // leaves the list empty.
                    var dataDict = jsonSerializer.DeserializePath<Dictionary<string, BattleNetData>>(battleNetDbPath);

                    if (dataDict != null)
                    {
                        foreach (var pair in dataDict)
                        {
                            // An entry is kept only if its key starts with GameStartTag (a
                            // culture-sensitive StartsWith), the key is not blacklisted, and it
                            // has a Resource, since VerifyGameSource reads Resource directly.
                            if (pair.Key.StartsWith(GameStartTag) && !blacklistedBattleNetGames.Contains(pair.Key)
                                && pair.Value != null && pair.Value.Resource != null)
                            {
                                result.Add(pair.Value);
                            }
                        }
                    }
                }
                else
                {
                    this.logger.Debug("Battle.NET agent.db file does not exist.");
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Error getting list of Battle.NET games: {0}", e.Message);
                // Discards any entries added before the failure, so the caller never gets a
                // partial list.
                result = new List<BattleNetData>();
            }

            return result;
        }
    }
}
