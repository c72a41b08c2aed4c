/*
 * Describes one launch entry (executable, arguments, description and a nested config) as a data
 * contract, and compares entries by value. Equality combines config equality with case-insensitive
 * comparison of the three strings, running the executable path through CanonizePath first. After
 * data-contract deserialization, a callback rewrites forward slashes in the executable path.
 */
using System;
using System.Runtime.Serialization;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "LaunchData")]
    // Json.Net instantiates objects of type ISteamAppInfoLaunchData during deserialization and gets angry
    // Need to declare the type explicitly in KnownTypes so DataContractSerializer can deserialize correctly
    [KnownType(typeof(SteamAppInfoLaunchConfig))]
    public class SteamAppInfoLaunchData : ISteamAppInfoLaunchData, IEquatable<ISteamAppInfoLaunchData>
    {
        [DataMember(Name = "arguments")]
        public string Arguments { get; set; }

        /// <summary>
        /// The concrete type is the serialized member, and the Config property exposes it through
        /// the interface.
        /// </summary>
        [DataMember(Name = "config")]
        private SteamAppInfoLaunchConfig config;

        public ISteamAppInfoLaunchConfig Config
        {
            get => config;
            // The as-cast stores null for any ISteamAppInfoLaunchConfig that is not a
            // SteamAppInfoLaunchConfig, so only this concrete type survives assignment.
            set => config = value as SteamAppInfoLaunchConfig;
        }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "executable")]
        public string Executable { get; set; }

        /// <inheritdoc />
        public bool Equals(ISteamAppInfoLaunchData other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // CanonizePath is applied only to non-empty paths, so null and empty values are
            // compared unchanged, and null against empty is unequal.
            string thisExe = !string.IsNullOrEmpty(Executable) ? Executable.CanonizePath() : Executable;
            string otherExe = !string.IsNullOrEmpty(other.Executable) ? other.Executable.CanonizePath() : other.Executable;

            // The static object.Equals treats two null configs as equal and otherwise dispatches
            // to the config's own Equals.
            return Equals(config, other.Config) && string.Equals(Arguments, other.Arguments, StringComparison.CurrentCultureIgnoreCase) &&
                   string.Equals(Description, other.Description, StringComparison.CurrentCultureIgnoreCase) &&
                   string.Equals(thisExe, otherExe, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <inheritdoc />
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

            return obj is ISteamAppInfoLaunchData && Equals((ISteamAppInfoLaunchData)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // Each field's hash is folded in by multiplying the running value by 397 and
                // XORing; unchecked makes overflow wrap.
                var hashCode = (Config?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Description?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Executable?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Arguments?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Runs after DataContractSerializer has filled the members; each '/' in the executable
            // becomes two backslash characters, since the replacement literal is verbatim.
            if (!string.IsNullOrEmpty(Executable) && Executable.Contains("/"))
            {
                Executable = Executable.Replace("/", @"\\");
            }
        }
    }
}
