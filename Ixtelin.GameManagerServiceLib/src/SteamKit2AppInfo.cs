/*
 * Data-contract model of one Steam app's product info, built from a SteamKit2 KeyValue tree. The
 * constructor takes the "common" and "config" children and wraps each in its own model; a missing
 * child leaves the matching property null. Two instances are equal when both Common and Config
 * compare equal through those models' own Equals. GetLaunchData chooses a single launch entry for
 * an OS and architecture, with fallbacks and a skip list, so callers can ask again for the next
 * candidate. GetMatchingLaunchDatas returns every entry that passes the OS and architecture
 * filters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SteamKit2;
using log4net;
using System.Runtime.Serialization;
using System.Text;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "AppInfo")]
    public class SteamKit2AppInfo : SteamKit2DataModelBase, ISteamAppInfo, IEquatable<ISteamAppInfo>
    {
        /// <summary>
        /// These serialized fields back Common and Config. The property setters store only the
        /// SteamKit2 concrete types.
        /// </summary>
        [DataMember(Name = "common")]
        private SteamKit2AppInfoCommon common;

        [DataMember(Name = "config")]
        private SteamKit2AppInfoConfig config;

        /// <summary>
        /// A null productInfo passes a null KeyValue on to the KeyValue constructor.
        /// </summary>
        public SteamKit2AppInfo(SteamApps.PICSProductInfoCallback.PICSProductInfo productInfo, ILog logger)
            : this(productInfo?.KeyValues, logger)
        {
        }

        public SteamKit2AppInfo(KeyValue steamAppInfoKeyValue, ILog logger) : base(steamAppInfoKeyValue, logger)
        {
            KeyValue commonKeyValue = GetChildKeyValueWithName(SteamKit2Resource.Common);

            if (commonKeyValue != null)
            {
                Common = new SteamKit2AppInfoCommon(commonKeyValue, Logger);
            }

            KeyValue configKeyValue = GetChildKeyValueWithName(SteamKit2Resource.Config);

            if (configKeyValue != null)
            {
                Config = new SteamKit2AppInfoConfig(configKeyValue, logger);
            }
        }

        private SteamKit2AppInfo() { }

        public ISteamAppInfoCommon Common
        {
            get => common;
            // The 'as' cast stores null for any other ISteamAppInfoCommon implementation. The same
            // applies to Config below.
            set => common = value as SteamKit2AppInfoCommon;
        }

        public ISteamAppInfoConfig Config
        {
            get => config;
            set => config = value as SteamKit2AppInfoConfig;
        }

        /// <summary>
        /// True only when a config exists and its launch list has at least one entry.
        /// </summary>
        public bool ContainsLaunchData() =>
            config != null &&
            config.GetLaunch().Any();

        public bool Equals(ISteamAppInfo other)
        {
            StringBuilder = new StringBuilder();

            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Uses static object.Equals, so two null values count as equal, and non-null values go
            // through the models' overridden Equals(object). The first flag compares Common and
            // the second compares Config.
            bool configEquals = Equals(Common, other.Common);
            bool launchDataEquals = Equals(Config, other.Config);
                        
            return configEquals && launchDataEquals;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return !(obj is ISteamAppInfo) ? false : Equals((ISteamAppInfo)obj);
        }

        /// <summary>
        /// Combines the two hashes by multiplying Common's hash by 397 and XOR-ing Config's hash. A
        /// null part contributes 0.
        /// </summary>
        public override int GetHashCode() =>
            ((Common != null ? Common.GetHashCode() : 0) * 397) ^
            (Config != null ? Config.GetHashCode() : 0);

        /// <summary>
        /// Picks one launch entry. The order of preference is: the first entry whose OSList and
        /// OSArch both match and that is not in skip; otherwise the first OS match; otherwise the
        /// first arch match; otherwise the first non-null entry. Matching ignores case, and an
        /// empty OSArch counts as "32". Example: with os "windows" on a 64-bit OS, and entries
        /// A{windows,32} and B{windows,64}, the result is B. With skip [B], the OS bucket [A,B]
        /// loses B and A is returned. Returns null when there is no config or no launch entries.
        /// </summary>
        public ISteamAppInfoLaunchData GetLaunchData(string os, string osArch = null, List<ISteamAppInfoLaunchData> skip = null)
        {
            string validOsArch = osArch;

            if (string.IsNullOrEmpty(osArch))
            {
                // When no architecture is given, it defaults to "64" or "32" according to the
                // running OS.
                validOsArch = Environment.Is64BitOperatingSystem ? "64" : "32";
            }
            ISteamAppInfoLaunchData validLaunchData = null;
            ISteamAppInfoLaunchData anyLaunch = null;
            List<ISteamAppInfoLaunchData> validLaunchDataOS = new List<ISteamAppInfoLaunchData>();
            List<ISteamAppInfoLaunchData> validLaunchDataOSArch = new List<ISteamAppInfoLaunchData>();

            if (Config != null &&
                Config.GetLaunch().Any())
            {
                foreach (ISteamAppInfoLaunchData d in Config.GetLaunch())
                {
                    try
                    {
                        // anyLaunch is recorded before any comparison runs. So if os is null,
                        // os.Equals throws for every entry, each throw is caught, and only this
                        // fallback remains.
                        if (anyLaunch == null && d != null) anyLaunch = d;
                        if (d != null &&
                            d.Config != null
                            )

                        {
                            // The break stops at the first exact match. Later entries are then
                            // never added to the buckets, which is acceptable because the buckets
                            // are only read when no exact match exists.
                            if (os.Equals(d.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                            {
                                if ((validOsArch.Equals(d.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) ||
                                    (validOsArch.Equals("32") && string.IsNullOrEmpty(d.Config.OSArch))) &&
                                    (skip == null || !skip.Contains(d)))
                                {
                                    validLaunchData = d;
                                    break;
                                }
                            }

                            // The buckets collect every OS match and every arch match, including
                            // skipped entries. Skipped entries are removed from them further down.
                            if (os.Equals(d.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                            {
                                validLaunchDataOS.Add(d);
                            }
                            if (validOsArch.Equals(d.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) ||
                                    (validOsArch.Equals("32") && string.IsNullOrEmpty(d.Config.OSArch)))
                            {
                                validLaunchDataOSArch.Add(d);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
               }

                // The match is in the skip list, so it was already tried and we should clear it
                if (skip != null &&
                    skip.Contains(validLaunchData))
                {
                    validLaunchData = null;
                }

                // We didn't find a valid match in all launches, so we need to return something. We will be looking for a match with any OS combined with arch or any arch combined with OS
                // If no match is found here, we will just return any match
                if (validLaunchData == null)
                {
                    if (skip != null)
                    {
                        // Remove any launches we already tried from our buckets
                        foreach (ISteamAppInfoLaunchData result in skip)
                        {
                            // Removal uses Equals on the entries. anyLaunch is cleared only when
                            // it equals a skipped entry, so the final fallback can be null once
                            // every candidate has been skipped.
                            validLaunchDataOS?.Remove(result);
                            validLaunchDataOSArch?.Remove(result);

                            if (result == anyLaunch)
                            {
                                anyLaunch = null;
                            }
                        }
                    }
                    // The OS bucket takes priority over the arch bucket, and the arch bucket over
                    // the first non-null entry. Within each bucket the original launch order
                    // decides.
                    validLaunchData = validLaunchDataOS.FirstOrDefault() ?? validLaunchDataOSArch.FirstOrDefault() ?? anyLaunch;
                }
            }

            return validLaunchData;
        }

        /// <summary>
        /// Returns the launch entries that pass the optional OS and arch filters, comparing without
        /// regard to case. A null or empty filter is ignored. Null entries are removed whenever any
        /// filter is set. Entries with a null Config pass both filters. An empty OSArch passes when
        /// osArch is "32".
        /// </summary>
        public List<ISteamAppInfoLaunchData> GetMatchingLaunchDatas(string os = null, string osArch = null)
        {
            List<ISteamAppInfoLaunchData> launchDatas = new List<ISteamAppInfoLaunchData>();
            List<ISteamAppInfoLaunchData> launchDatasToRemove = new List<ISteamAppInfoLaunchData>();

            if (Config != null &&
                Config.GetLaunch().Any())
            {
                // ToList makes a copy, so removing entries below does not change the config's own
                // list.
                launchDatas = Config.GetLaunch().ToList();
            }

            if (!string.IsNullOrEmpty(os))
            {
                foreach (ISteamAppInfoLaunchData d in launchDatas)
                {
                    if (d == null ||
                        (d.Config != null &&
                        !os.Equals(d.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                        )

                    {
                        launchDatasToRemove.Add(d);
                    }
                }
            }

            if (!string.IsNullOrEmpty(osArch))
            {
                foreach (ISteamAppInfoLaunchData d in launchDatas)
                {
                    if (d == null ||
                        (d.Config != null &&
                        (!osArch.Equals(d.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) &&
                        !(osArch.Equals("32") && string.IsNullOrEmpty(d.Config.OSArch))))
                        )

                    {
                        launchDatasToRemove.Add(d);
                    }
                }
            }

            // Removal happens after both loops because changing launchDatas while a foreach is
            // iterating over it would throw.
            foreach (ISteamAppInfoLaunchData d in launchDatasToRemove)
            {
                launchDatas.Remove(d);
            }

            return launchDatas;
        }
    }
}
