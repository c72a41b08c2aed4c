/*
 * Holds the config section of a Steam app-info record: the install folder and a fixed set of
 * numbered launch slots. GetLaunch flattens those slots into a list by reflection. SteamAppInfo
 * uses that list for launch selection, and Equals uses it to compare launches in order.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "config")]
    public class SteamAppInfoConfig : ISteamAppInfoConfig, IEquatable<ISteamAppInfoConfig>
    {
        [DataMember(Name = "installdir")]
        public string InstallDir { get; set; }

        [DataMember(Name = "launch")]
        public SteamAppInfoLaunch Launch { get; set; }

        public bool Equals(ISteamAppInfoConfig other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            bool launchEquals;
            var localLaunches = GetLaunch();
            var otherLaunches = other.GetLaunch();
            if (localLaunches == null && otherLaunches == null)
            {
                launchEquals = true;
            }
            else if (localLaunches == null && otherLaunches != null)
            {
                launchEquals = false;
            }
            else if (localLaunches != null && otherLaunches == null)
            {
                launchEquals = false;
            }
            else
            {
                // Compared element by element in list order, null slots included, using each
                // entry's own Equals.
                launchEquals = localLaunches.SequenceEqual(otherLaunches);
            }
            // Install folders are compared after CanonizePath, case-sensitively. Null and empty
            // values are compared unchanged, so null and "" differ.
            var canonizeInstallDir = string.IsNullOrEmpty(this.InstallDir) ? this.InstallDir : InstallDir.CanonizePath();
            var canonizeOtherInstallDir = string.IsNullOrEmpty(other.InstallDir) ? other.InstallDir : other.InstallDir.CanonizePath();
            return launchEquals && string.Equals(canonizeInstallDir, canonizeOtherInstallDir);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;

            if (!(obj is ISteamAppInfoConfig))
                return false;

            return this.Equals((ISteamAppInfoConfig)obj);
        }

        public override int GetHashCode()
        {
            return (this.InstallDir != null ? this.InstallDir.GetHashCode() : 0) * 397;
        }

        /// <summary>
        /// Reads every public property of the Launch object's runtime type and casts each value
        /// with as, so an empty slot or a value of another type becomes a null item. For
        /// SteamAppInfoLaunch the list always holds 16 items; with no Launch it is empty, never
        /// null.
        /// </summary>
        public List<ISteamAppInfoLaunchData> GetLaunch()
        {
            var launchDatas = new List<ISteamAppInfoLaunchData>();
            if (this.Launch != null)
            {
               var properties = this.Launch.GetType().GetProperties().ToList();
               launchDatas.AddRange(properties.Select(propertyInfo => propertyInfo.GetValue(this.Launch) as SteamAppInfoLaunchData));
            }
            return launchDatas;
        }

        /// <summary>
        /// Runs after DataContract deserialization, so InstallDir is already converted when Equals
        /// or callers read it; values without "/" stay as they are.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // For whatever reason Steam installdir doesn't use the right directory separator on Windows, so we fix it
            if (!string.IsNullOrEmpty(InstallDir) && InstallDir.Contains("/"))
            {
                InstallDir = InstallDir.Replace("/", "\\\\");
            }
        }
    }
}
