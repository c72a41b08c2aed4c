/*
 * Holds the shared working data for one scan: name and Steam-id lookups to Guids, special Guid
 * mappings, games found so far, and snapshots of the previous local list and the user list.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScanListData
    {
        Dictionary<GameScanGuidMapping, ConcurrentDictionary<String, Guid>> SpecialGuidMappings { get; set; }
        Dictionary<String, Guid> EgidNameGuids { get; set; }
        Dictionary<String, List<GuidAndGameTitle>> EgidSteamIdGuids { get; set; }
        /// <summary>
        /// The found-game maps use concurrent collections. The plain Dictionary members need
        /// outside locking if several threads write to them.
        /// </summary>
        ConcurrentDictionary<Guid, GameSignature> FoundGames { get; set; }
        /// <summary>
        /// Keyed by a pair of strings, so the same game can be found through a key other than its
        /// Guid.
        /// </summary>
        ConcurrentDictionary<Tuple<String, String>, GameSignature> FoundGamesLaunchExe { get; set; }
        Dictionary<Guid, GameSignature> OldLocalGameList { get; set; }
        Dictionary<Guid, GameSignature> UserGameList { get; set; }
    }
}
