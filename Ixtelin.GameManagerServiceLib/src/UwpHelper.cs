/*
 * Defines JSON data shapes for store package category and entitlement caches, and a UwpHelper part
 * that builds an entitlement lookup keyed by ProductId. GetEntitlementsCache scans the top-level
 * *.json files of a LocalCache folder under the user's Application Support directory. It
 * deserializes each file as an EntitlementsCache and keeps the first entry for each ProductId that
 * has a non-empty ProductKind. GetCategoryCache reads nothing and returns an empty dictionary.
 * Both dictionaries compare keys case-insensitively using the current culture.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class CategoryCacheData
    {
        public string PackageFamilyName { get; set; }

        public string ProductId { get; set; }

        public string SkuId { get; set; }

        public string ProductTitle { get; set; }

        public string WuCategoryId { get; set; }

        public override string ToString()
        {
            return $"{ProductId} - {PackageFamilyName} - {ProductTitle}";
        }
    }


    public class CategoryCacheData11
    {

        public string FulfillmentData { get; set; }
    }

    public class FulfillmentData
    {
        public string PackageFamilyName { get; set; }

        public string ProductId { get; set; }

        public string SkuId { get; set; }

        public string ProductTitle { get; set; }

        public string WuCategoryId { get; set; }

        public override string ToString()
        {
            return $"{ProductId} - {PackageFamilyName} - {ProductTitle}";
        }
    }

    public class EntitlementsCache
    {
        public List<EntitlementsCacheData> Entitlements { get; set; }
    }

    public class EntitlementsCacheData
    {
        public string ProductId { get; set; }
        public string ProductKind { get; set; }

        public override string ToString()
        {
            return ProductId + " - " + ProductKind;
        }
    }

    public partial class UwpHelper : IUwpHelperExtended
    {
        private static readonly string CategoryCacheRegistryKey1 =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\InstallService\State\CategoryCache";

        private static readonly string CategoryCacheRegistryKey2 =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\InstallAgent\CategoryCache";

        private static readonly string PackagesRegistryBase =
            @"Software\Classes\Local Settings\MrtCache\";

        private readonly log4net.ILog logger;
        private readonly IPathWrapper pathWrapper;
        private readonly IRegistryWrapper registryWrapper;
        private readonly ISerializers serializers;

        public UwpHelper(
            log4net.ILog logger,
            IPathWrapper pathWrapper,
            IRegistryWrapper registryWrapper,
            ISerializers serializers)
        {
            this.logger = logger;
            this.pathWrapper = pathWrapper;
            this.registryWrapper = registryWrapper;
            this.serializers = serializers;
        }

        /// <summary>
        /// Returns a new empty case-insensitive dictionary on every call, without reading the
        /// registry or any file.
        /// </summary>
        public Dictionary<string, CategoryCacheData> GetCategoryCache()
        {
            return new Dictionary<string, CategoryCacheData>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Files are read one at a time, and a file that fails to read or parse is logged and
        /// skipped, so the other files still count. Duplicates keep the first entry seen: if two
        /// files list product X, the entry from whichever file GetFiles yields first wins.
        /// </summary>
        public Dictionary<string, EntitlementsCacheData> GetEntitlementsCache()
        {
            var result = new Dictionary<string, EntitlementsCacheData>(StringComparer.CurrentCultureIgnoreCase);
            // Builds <Application Support>/Packages/<store package>/LocalCache from GMSUtil's
            // per-user directory.
            string localCachePath = Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(), "Packages", "Microsoft.WindowsStore_8wekyb3d8bbwe", "LocalCache");
            var fileList = pathWrapper.GetFiles(localCachePath, "*.json", SearchOption.TopDirectoryOnly);
            foreach (var localFilePath in fileList)
            {
                try
                {
                    var entitlements = serializers.JsonSerializer.DeserializePath<EntitlementsCache>(localFilePath);
                    // A file that deserializes to null, or whose Entitlements list is null, adds
                    // nothing.
                    if (entitlements?.Entitlements != null)
                    {
                        foreach (var entitlement in entitlements.Entitlements)
                        {
                            if (!string.IsNullOrEmpty(entitlement?.ProductId))
                            {

                                // Entries without a ProductKind are dropped even when their
                                // ProductId is new. ContainsKey uses the case-insensitive
                                // comparer, so x and X count as the same product.
                                if (!string.IsNullOrEmpty(entitlement?.ProductKind) && !result.ContainsKey(entitlement.ProductId))
                                {

                                    result.Add(entitlement.ProductId, entitlement);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When logger is null the error is not recorded anywhere.
                    logger?.Error($"Error reading local cache file: {ex.Message}", ex);
                }
            }

            return result;
        }
    }
}
