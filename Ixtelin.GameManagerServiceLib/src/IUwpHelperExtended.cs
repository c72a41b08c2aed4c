using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// The store caches that the Windows UwpHelper reads.
    /// </summary>
    public interface IUwpHelperExtended
    {
        Dictionary<string, CategoryCacheData> GetCategoryCache();

        Dictionary<string, EntitlementsCacheData> GetEntitlementsCache();
    }
}
