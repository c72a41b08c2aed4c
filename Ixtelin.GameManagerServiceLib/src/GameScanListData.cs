/*
 * Bundles the game lists and lookup tables used in one scan into one object behind
 * IGameScanListData, with every property settable. The found-game tables and the inner
 * special-mapping tables are concurrent dictionaries, which take simultaneous writes, while the
 * other lists are plain dictionaries.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Ixtelin.GameManagerServiceLib
{
    public class GameScanListData : IGameScanListData
    {
        /// <summary>
        /// Stores each reference as passed, with no null checks or copies, so changes made through
        /// this object and through the caller's variables show in both.
        /// </summary>
        public GameScanListData(Dictionary<Guid, GameSignature> oldLocalGameList, Dictionary<Guid, GameSignature> userGameList, ConcurrentDictionary<Guid, GameSignature> foundGames, ConcurrentDictionary<Tuple<string, string>, GameSignature> foundGamesLaunchExe, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<string, List<GuidAndGameTitle>> egidSteamIdGuids, Dictionary<string, Guid> egidNameGuids)
        {
            OldLocalGameList = oldLocalGameList;
            UserGameList = userGameList;
            FoundGames = foundGames;
            FoundGamesLaunchExe = foundGamesLaunchExe;
            SpecialGuidMappings = specialGuidMappings;
            EgidSteamIdGuids = egidSteamIdGuids;
            EgidNameGuids = egidNameGuids;
        }

        public Dictionary<string, Guid> EgidNameGuids { get; set; }
        public Dictionary<string, List<GuidAndGameTitle>> EgidSteamIdGuids { get; set; }
        public ConcurrentDictionary<Guid, GameSignature> FoundGames { get; set; }
        public ConcurrentDictionary<Tuple<string, string>, GameSignature> FoundGamesLaunchExe { get; set; }
        public Dictionary<Guid, GameSignature> OldLocalGameList { get; set; }
        /// <summary>
        /// Holds one string-to-Guid table per mapping kind.
        /// </summary>
        public Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> SpecialGuidMappings { get; set; }
        public Dictionary<Guid, GameSignature> UserGameList { get; set; }
    }
}
