/*
 * Implements IUwpHelper with no data. Each method returns a new empty collection, and
 * GetUwpFullName leaves the signature unchanged. Its dictionaries use the default case-sensitive
 * comparer.
 */
using System.Collections.Generic;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class UwpHelperUnsupported : IUwpHelper
    {
        public Dictionary<string, CategoryCacheData> GetCategoryCache()
        {
            return new Dictionary<string, CategoryCacheData>();
        }

        public Dictionary<string, EntitlementsCacheData> GetEntitlementsCache()
        {
            return new Dictionary<string, EntitlementsCacheData>();
        }

        public List<UwpAppInfo> GetInstalledUwpApps(string userId)
        {
            return new List<UwpAppInfo>();
        }

        public void GetUwpFullName(GameSignature signature)
        {

        }
    }
}
