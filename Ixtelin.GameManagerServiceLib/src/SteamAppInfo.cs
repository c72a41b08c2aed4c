/*
 * Models one Steam app-info record for DataContract serialization, with a common section and a
 * config section holding the install folder and launch entries. Equality and hashing combine the
 * two sections. GetLaunchData and GetMatchingLaunchDatas select launch entries by OS and
 * architecture from the list that SteamAppInfoConfig.GetLaunch builds.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "AppInfo")]
    public class SteamAppInfo : ISteamAppInfo, IEquatable<ISteamAppInfo>
    {
        /// <summary>
        /// The serializer writes these private fields directly; the public properties only wrap
        /// them.
        /// </summary>
        [DataMember(Name = "common")]
        private SteamAppInfoCommon common;

        [DataMember(Name = "config")]
        private SteamAppInfoConfig config;

        public ISteamAppInfoCommon Common
        {
            get
            {
                return this.common;
            }
            set
            {
                // The setter casts with as, so any ISteamAppInfoCommon that is not a
                // SteamAppInfoCommon is stored as null; the Config setter behaves the same way.
                this.common = value as SteamAppInfoCommon;
            }
        }

        public ISteamAppInfoConfig Config
        {
            get
            {
                return this.config;
            }
            set
            {
                this.config = value as SteamAppInfoConfig;
            }
        }

        public bool ContainsLaunchData()
        {
            // GetLaunch returns one item per launch slot, null ones included, so this is true
            // whenever Launch is set.
            return this.config != null && this.config.GetLaunch().Any();
        }

        public bool Equals(ISteamAppInfo other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // object.Equals treats two nulls as equal and otherwise calls the sections' own
            // Equals.
            return object.Equals(this.common, other.Common) && object.Equals(this.config, other.Config);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (!(obj is ISteamAppInfo))
                return false;
            return this.Equals((ISteamAppInfo)obj);
        }

        public override int GetHashCode()
        {
            int commonHash = this.Common != null ? this.Common.GetHashCode() : 0;
            int configHash = this.Config != null ? this.Config.GetHashCode() : 0;
            // Parsed as (commonHash * 397) ^ configHash and wraps on overflow; hashes 1 and 2 give
            // 397 ^ 2 = 399.
            return commonHash * 397 ^ configHash;
        }

        /// <summary>
        /// Picks one launch entry for os. When osArch is not given, arch is "64" or "32" depending
        /// on the running OS. The first entry matching both OS and arch wins. If none does, or that
        /// entry is in skip, skipped entries are removed and the first OS match is used, then the
        /// first arch match, then the first non-null entry. Returns null when there is no config or
        /// no entries.
        /// </summary>
        public ISteamAppInfoLaunchData GetLaunchData(string os, string osArch = null, List<ISteamAppInfoLaunchData> skip = null)
        {
            string arch = osArch;
            if (string.IsNullOrEmpty(osArch))
                arch = Environment.Is64BitOperatingSystem ? "64" : "32";
            ISteamAppInfoLaunchData result = null;
            ISteamAppInfoLaunchData firstLaunchData = null;
            var osMatches = new List<ISteamAppInfoLaunchData>();
            var archMatches = new List<ISteamAppInfoLaunchData>();
            if (this.Config != null && this.Config.GetLaunch().Any())
            {
                foreach (var launchData in this.Config.GetLaunch())
                {
                    try
                    {
                        // Recorded before the match test, so an entry whose test throws, as when
                        // os is null, can still be the final fallback.
                        if (firstLaunchData == null && launchData != null)
                            firstLaunchData = launchData;
                        if (launchData != null && launchData.Config != null)
                        {
                            bool osMatch = os.Equals(launchData.Config.OSList, StringComparison.CurrentCultureIgnoreCase);
                            // An entry with no OSArch counts as 32-bit. With arch "64" and os
                            // "windows", an entry (windows, empty) is only an OS match, while
                            // (windows, 64) matches both and ends the loop.
                            bool archMatch = arch.Equals(launchData.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) || arch.Equals("32") && string.IsNullOrEmpty(launchData.Config.OSArch);
                            if (osMatch && archMatch)
                            {
                                result = launchData;
                                // Because the loop stops here, the fallback lists hold only
                                // entries that came before this one.
                                break;
                            }
                            if (osMatch)
                                osMatches.Add(launchData);
                            if (archMatch)
                                archMatches.Add(launchData);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // A full match listed in skip is dropped so the fallbacks below apply.
                if (skip != null && skip.Contains(result))
                    result = null;
                if (result == null)
                {
                    if (skip != null)
                    {
                        foreach (var skipped in skip)
                        {
                            osMatches?.Remove(skipped);
                            archMatches?.Remove(skipped);
                            if (skipped == firstLaunchData)
                                firstLaunchData = null;
                        }
                    }
                    result = osMatches.FirstOrDefault() ?? archMatches.FirstOrDefault() ?? firstLaunchData;
                }
            }
            return result;
        }

        /// <summary>
        /// Filters launch entries by OS and arch when given. A null entry is removed, and an entry
        /// with no config is kept. An entry with no arch counts as 32-bit.
        /// </summary>
        public List<ISteamAppInfoLaunchData> GetMatchingLaunchDatas(string os = null, string osArch = null)
        {
            var launchDatas = new List<ISteamAppInfoLaunchData>();
            var toRemove = new List<ISteamAppInfoLaunchData>();
            if (this.Config != null && this.Config.GetLaunch().Any())
                launchDatas = this.Config.GetLaunch();
            if (!string.IsNullOrEmpty(os))
            {
                foreach (var launchData in launchDatas)
                {
                    if (launchData == null || launchData.Config != null && !os.Equals(launchData.Config.OSList, StringComparison.CurrentCultureIgnoreCase))
                        toRemove.Add(launchData);
                }
            }
            if (!string.IsNullOrEmpty(osArch))
            {
                foreach (var launchData in launchDatas)
                {
                    if (launchData == null || launchData.Config != null && !(osArch.Equals(launchData.Config.OSArch, StringComparison.CurrentCultureIgnoreCase) || osArch.Equals("32") && string.IsNullOrEmpty(launchData.Config.OSArch)))
                        toRemove.Add(launchData);
                }
            }
            // With neither os nor osArch given, nothing is removed, null slots included. An entry
            // failing both filters is listed twice, and Remove takes out one occurrence per call.
            foreach (var launchData in toRemove)
                launchDatas.Remove(launchData);
            return launchDatas;
        }

        public override string ToString()
        {
            if (this.common != null)
                return string.Format("Name: {0}, GameId: {1}", this.common.Name, this.common.GameId);
            return base.ToString();
        }
    }
}
