using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Builds special Guid mappings from the user, local and master lists, in the same shape as
    /// IGameScanListData.SpecialGuidMappings.
    /// </summary>
    public interface ISpecialGuidMappingsFactory
    {
        Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> Create(Dictionary<Guid, GameSignature> userGameList, Dictionary<Guid, GameSignature> localGameList, Dictionary<Guid, GameSignature> masterGameList);
    }
}
