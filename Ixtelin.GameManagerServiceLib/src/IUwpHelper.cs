/*
 * Declares UWP lookups: category and entitlement caches keyed by string, the installed apps for a
 * user id, and filling in a signature's full name.
 */
using System.Collections.Generic;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IUwpHelper
    {
        Dictionary<string, CategoryCacheData> GetCategoryCache();

        Dictionary<string, EntitlementsCacheData> GetEntitlementsCache();

        List<UwpAppInfo> GetInstalledUwpApps(string userId);

        /// <summary>
        /// Returns nothing, so the full name can only be delivered by changing the signature that
        /// is passed in.
        /// </summary>
        void GetUwpFullName(GameSignature signature);
    }
}
