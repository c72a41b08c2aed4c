/*
 * Holds the OS architecture and OS list of one launch entry, bound to serializer names, and gives
 * the pair value equality. Two configs match when both strings match ignoring case under the
 * current culture, and the hash mixes the two string hashes.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "config")]
    // Json.Net instantiates objects of type ISteamAppInfoLaunchConfig during deserialization and gets angry
    // this class is an implementation of ISteamAppInfoLaunchConfig but cannot be directly assigned
    public class SteamAppInfoLaunchConfig : ISteamAppInfoLaunchConfig, IEquatable<ISteamAppInfoLaunchConfig>
    {
        [DataMember(Name = "osarch")]
        public string OSArch { get; set; }

        [DataMember(Name = "oslist")]
        public string OSList { get; set; }

        /// <inheritdoc />
        public bool Equals(ISteamAppInfoLaunchConfig other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Both strings use current-culture ignore-case rules, so "x86" and "X86" are equal;
            // two nulls are equal, but null against an empty string is not.
            return string.Equals(OSArch, other.OSArch, StringComparison.CurrentCultureIgnoreCase) && string.Equals(OSList, other.OSList, StringComparison.CurrentCultureIgnoreCase);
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

            // Any other ISteamAppInfoLaunchConfig implementation is compared through the interface
            // overload above.
            return obj is ISteamAppInfoLaunchConfig && Equals((ISteamAppInfoLaunchConfig)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply by 397 wrap on overflow instead of throwing; a null
                // string contributes 0.
                return ((OSArch?.GetHashCode() ?? 0) * 397) ^ (OSList?.GetHashCode() ?? 0);
            }
        }
    }
}
