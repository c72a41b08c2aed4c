using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Builds lookup tables from store IDs, executables, helpers, URLs and family names to one
    /// EntryGUID, and may rewrite EntryGUID on the signatures passed in.
    /// </summary>
    public class SpecialGuidMappingsFactory : ISpecialGuidMappingsFactory
    {
        private readonly IGameSignatureHelper gameSignatureHelper;
        public SpecialGuidMappingsFactory(IGameSignatureHelper gameSignatureHelper)
        {
            this.gameSignatureHelper = gameSignatureHelper;
        }

        /// <summary>
        /// Every GameScanGuidMapping value gets a table, even an empty one, so callers can index
        /// any mapping type without a missing-key check.
        /// </summary>
        public Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> Create(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<Guid, GameSignature> masterGameList)
        {
            Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings = new Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>>();
            foreach (GameScanGuidMapping mappingType in Enum.GetValues(typeof(GameScanGuidMapping)))
            {
                // Keys match ignoring case under the current culture, so paths or IDs differing
                // only in case map to the same entry.
                specialGuidMappings.Add(mappingType, new ConcurrentDictionary<string, Guid>(StringComparer.CurrentCultureIgnoreCase));
            }
            // Steam runs first so that its EntryGUIDs are already in the signatures when the
            // GameGuid, LaunchExe and helper passes copy EntryGUID into their tables. Reordering
            // could leave those tables pointing at IDs the Steam table no longer uses.
            CreateSpecialSteamMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialGameGuidMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialLaunchExeMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialLaunchHelperExeMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialBattleNetIdMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialLaunchUrlMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            CreateSpecialUwpMappings(userGameList, localGameList, specialGuidMappings, masterGameList);
            return specialGuidMappings;
        }

        /// <summary>
        /// The first EntryGUID seen for an ID is kept. Master beats user, and user beats local,
        /// because the master list is read first. Signatures here are not rewritten.
        /// </summary>
        private void CreateSpecialBattleNetIdMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var dictionaryWhereBattleNetId = specialGuidMappings[GameScanGuidMapping.BattleNetId];
            // Battle.net games
            foreach (GameSignature gs in masterGameList.Values.Where(gs => gs.SourceEx == GameSignature.GameSourceEx.BATTLENET && !string.IsNullOrEmpty(gs.SourceExId)))
            {
                dictionaryWhereBattleNetId.GetOrAdd(gs.SourceExId, gs.EntryGUID);
            }
            foreach (GameSignature gs in userGameList.Values.Where(gs => gs.SourceEx == GameSignature.GameSourceEx.BATTLENET && !string.IsNullOrEmpty(gs.SourceExId)))
            {
                dictionaryWhereBattleNetId.GetOrAdd(gs.SourceExId, gs.EntryGUID);
            }
            foreach (GameSignature gs in localGameList.Values.Where(gs => gs.SourceEx == GameSignature.GameSourceEx.BATTLENET && !string.IsNullOrEmpty(gs.SourceExId)))
            {
                dictionaryWhereBattleNetId.GetOrAdd(gs.SourceExId, gs.EntryGUID);
            }
        }

        private void CreateSpecialGameGuidMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            // Battle.net and Steam entries are left out because their own tables key them by
            // SourceExId.
            var dictionaryWhereGameGuid = specialGuidMappings[GameScanGuidMapping.GameGuid];
            // Games with special Guid
            foreach (GameSignature gs in masterGameList.Values.Where(g => g.GameGUID != Guid.Empty && g.SourceEx != GameSignature.GameSourceEx.BATTLENET && g.SourceEx != GameSignature.GameSourceEx.STEAM))
            {
                // GameGuid will refer to this signature's EntryGUID
                var newGuid = dictionaryWhereGameGuid.GetOrAdd(gs.GameGUID.ToString(), gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in GameGuid mappings
                //otherwise, GameGuid mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
            // The same pass over the user list; it only adds GameGUIDs that the master list did
            // not claim.
            foreach (GameSignature gs in userGameList.Values.Where(g => g.GameGUID != Guid.Empty && g.SourceEx != GameSignature.GameSourceEx.BATTLENET && g.SourceEx != GameSignature.GameSourceEx.STEAM))
            {
                // GameGuid will refer to this signature's EntryGUID
                var newGuid = dictionaryWhereGameGuid.GetOrAdd(gs.GameGUID.ToString(), gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in GameGuid mappings
                //otherwise, GameGuid mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
            foreach (GameSignature gs in localGameList.Values.Where(g => g.GameGUID != Guid.Empty && g.SourceEx != GameSignature.GameSourceEx.BATTLENET && g.SourceEx != GameSignature.GameSourceEx.STEAM))
            {
                // GameGuid will refer to this signature's EntryGUID
                var newGuid = dictionaryWhereGameGuid.GetOrAdd(gs.GameGUID.ToString(), gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in GameGuid mappings
                //otherwise, GameGuid mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
        }
        /// <summary>
        /// Each signature's EntryGUID may already have been rewritten by the Steam or GameGuid
        /// passes. It may be rewritten again if another entry claimed its exe first.
        /// </summary>
        private void CreateSpecialLaunchExeMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var mapping = specialGuidMappings[GameScanGuidMapping.LaunchExe];
            foreach (GameSignature gs in masterGameList.Values.Where(g => !string.IsNullOrEmpty(g.LaunchExe)))
            {
                // Example: master and local both list a file that matches case-insensitively; the
                // local signature takes the master signature's EntryGUID.
                var newGuid = mapping.GetOrAdd(gs.LaunchExe, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchExe mappings
                //otherwise, LaunchExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
            foreach (GameSignature gs in userGameList.Values.Where(g => !string.IsNullOrEmpty(g.LaunchExe)))
            {
                var newGuid = mapping.GetOrAdd(gs.LaunchExe, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchExe mappings
                //otherwise, LaunchExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
            foreach (GameSignature gs in localGameList.Values.Where(g => !string.IsNullOrEmpty(g.LaunchExe)))
            {
                var newGuid = mapping.GetOrAdd(gs.LaunchExe, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchExe mappings
                //otherwise, LaunchExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                if (gs.EntryGUID != newGuid)
                {
                    gs.EntryGUID = newGuid;
                }
            }
        }
        /// <summary>
        /// GetIncludedLaunchHelpers may yield several paths per signature. Each path can rewrite
        /// EntryGUID, so the last path with an earlier claim wins.
        /// </summary>
        private void CreateSpecialLaunchHelperExeMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var dictionaryWhereLaunchHelperExeIsKey = specialGuidMappings[GameScanGuidMapping.LaunchHelperExe];
            foreach (GameSignature gs in masterGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchHelper)))
            {
                foreach (string path in gameSignatureHelper.GetIncludedLaunchHelpers(gs))
                {
                    var foundguid = dictionaryWhereLaunchHelperExeIsKey.GetOrAdd(path, gs.EntryGUID);
                    //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchHelperExe mappings
                    //otherwise, LaunchHelperExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                    if (gs.EntryGUID != foundguid)
                    {
                        gs.EntryGUID = foundguid;
                    }
                }
            }
            foreach (GameSignature gs in userGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchHelper)))
            {
                foreach (string path in gameSignatureHelper.GetIncludedLaunchHelpers(gs))
                {
                    var foundguid = dictionaryWhereLaunchHelperExeIsKey.GetOrAdd(path, gs.EntryGUID);
                    //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchHelperExe mappings
                    //otherwise, LaunchHelperExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                    if (gs.EntryGUID != foundguid)
                    {
                        gs.EntryGUID = foundguid;
                    }
                }
            }
            foreach (GameSignature gs in localGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchHelper)))
            {
                foreach (string path in gameSignatureHelper.GetIncludedLaunchHelpers(gs))
                {
                    var foundguid = dictionaryWhereLaunchHelperExeIsKey.GetOrAdd(path, gs.EntryGUID);
                    //we need to update the entryGUID to be consistent with special steam game entryGUID in LaunchHelperExe mappings
                    //otherwise, LaunchHelperExe mappings will refer to the EntryGUID that doesn't exist in special GuidMapping
                    if (gs.EntryGUID != foundguid)
                    {
                        gs.EntryGUID = foundguid;
                    }
                }
            }
        }
        /// <summary>
        /// The first EntryGUID per URL is kept, and signatures are never rewritten. An entry that
        /// shares a URL with another keeps its own EntryGUID here.
        /// </summary>
        private void CreateSpecialLaunchUrlMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var mapping = specialGuidMappings[GameScanGuidMapping.LaunchUrl];
            foreach (GameSignature gs in masterGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchUrl)))
            {
                mapping.GetOrAdd(gs.LaunchUrl, gs.EntryGUID);
            }
            foreach (GameSignature gs in userGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchUrl)))
            {
                mapping.GetOrAdd(gs.LaunchUrl, gs.EntryGUID);
            }
            foreach (GameSignature gs in localGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.LaunchUrl)))
            {
                mapping.GetOrAdd(gs.LaunchUrl, gs.EntryGUID);
            }
        }

        /// <summary>
        /// Signatures with an empty EntryGUID are skipped, so Guid.Empty never becomes a Steam
        /// mapping value.
        /// </summary>
        private void CreateSpecialSteamMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var dictionaryWhereSteamIdIsKey = specialGuidMappings[GameScanGuidMapping.SteamId];
            // Steam games
            foreach (GameSignature gs in masterGameList.Values.Where(g => !string.IsNullOrEmpty(g.SourceExId) && g.SourceEx == GameSignature.GameSourceEx.STEAM && g.EntryGUID != Guid.Empty))
            {
                // When two signatures share a Steam ID, the later one takes the first one's
                // EntryGUID. The later passes then see the merged value.
                var foundguid = dictionaryWhereSteamIdIsKey.GetOrAdd(gs.SourceExId, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with steam id mapping
                if (gs.EntryGUID != foundguid)
                {
                    gs.EntryGUID = foundguid;
                }
            }
            foreach (GameSignature gs in userGameList.Values.Where(g => !string.IsNullOrEmpty(g.SourceExId) && g.SourceEx == GameSignature.GameSourceEx.STEAM && g.EntryGUID != Guid.Empty))
            {
                var foundguid = dictionaryWhereSteamIdIsKey.GetOrAdd(gs.SourceExId, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with steam id mapping
                if (gs.EntryGUID != foundguid)
                {
                    gs.EntryGUID = foundguid;
                }
            }
            foreach (GameSignature gs in localGameList.Values.Where(g => !string.IsNullOrEmpty(g.SourceExId) && g.SourceEx == GameSignature.GameSourceEx.STEAM && g.EntryGUID != Guid.Empty))
            {
                var foundguid = dictionaryWhereSteamIdIsKey.GetOrAdd(gs.SourceExId, gs.EntryGUID);
                //we need to update the entryGUID to be consistent with steam id mapping
                if (gs.EntryGUID != foundguid)
                {
                    gs.EntryGUID = foundguid;
                }
            }
        }

        /// <summary>
        /// For Microsoft Store entries GameInfo is used as the family-name key. The first EntryGUID
        /// wins and no signature is rewritten.
        /// </summary>
        private void CreateSpecialUwpMappings(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<Guid, GameSignature> masterGameList)
        {
            var dictionaryWhereUwpFamilyNameIsKey = specialGuidMappings[GameScanGuidMapping.UwpFamilyName];
            foreach (GameSignature gs in masterGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.GameInfo) && gs.SourceEx == GameSignature.GameSourceEx.UWP))
            {
                dictionaryWhereUwpFamilyNameIsKey.GetOrAdd(gs.GameInfo, gs.EntryGUID);
            }
            foreach (GameSignature gs in userGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.GameInfo) && gs.SourceEx == GameSignature.GameSourceEx.UWP))
            {
                dictionaryWhereUwpFamilyNameIsKey.GetOrAdd(gs.GameInfo, gs.EntryGUID);
            }
            foreach (GameSignature gs in localGameList.Values.Where(gs => !string.IsNullOrEmpty(gs.GameInfo) && gs.SourceEx == GameSignature.GameSourceEx.UWP))
            {
                dictionaryWhereUwpFamilyNameIsKey.GetOrAdd(gs.GameInfo, gs.EntryGUID);
            }
        }
    }
}
