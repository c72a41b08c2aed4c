/*
 * Builds a launch configuration from a SteamKit2 KeyValue node by reading the values of its
 * OS-architecture and OS-list children. It compares two configurations on those two strings,
 * ignoring case under the current culture. Each comparison first clears the inherited change
 * buffer and then records any mismatched field in it, so a later GetChangeLog call reports what
 * differed in the most recent comparison.
 */
using System;
using System.Runtime.Serialization;
using SteamKit2;
using System.Text;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class SteamKit2AppInfoLaunchDataConfig : SteamKit2DataModelBase, ISteamAppInfoLaunchConfig, IEquatable<ISteamAppInfoLaunchConfig>
    {
        /// <summary>
        /// Constructor for SteamKit2 AppInfo Launch Configuration.
        /// </summary>
        /// <param name="launchConfigKeyValue">Steam configuration parameter</param>
        /// <param name="logger">Logger</param>
        public SteamKit2AppInfoLaunchDataConfig(KeyValue launchConfigKeyValue, ILog logger) : base(launchConfigKeyValue, logger)
        {
            // Each stays null when the child is missing or its value is empty, through
            // GetValueOfChildWithName.
            OSArch = GetValueOfChildWithName(SteamKit2Resource.OsArch);
            OSList = GetValueOfChildWithName(SteamKit2Resource.OsList);
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public SteamKit2AppInfoLaunchDataConfig()
        {
        }

        [DataMember(Name = "osarch")]
        public string OSArch { get; set; }

        [DataMember(Name = "oslist")]
        public string OSList { get; set; }

        public bool Equals(ISteamAppInfoLaunchConfig other)
        {
            // A fresh buffer on every call limits the change log to this comparison; it is
            // replaced even when other is null, which leaves the log empty.
            StringBuilder = new StringBuilder();
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // For example "x64" against "X64" counts as equal and logs nothing, while "64" against
            // "32" logs "this OSArch: 64 compared to 32".
            if (!string.Equals(OSArch, other.OSArch, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("OSArch", OSArch, other.OSArch);
            }

            if (!string.Equals(OSList, other.OSList, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("OSList", OSList, other.OSList);
            }

            return string.Equals(OSArch, other.OSArch, StringComparison.CurrentCultureIgnoreCase)
                && string.Equals(OSList, other.OSList, StringComparison.CurrentCultureIgnoreCase);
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

            // Any implementation of the interface can compare equal, not only this class.
            if (!(obj is ISteamAppInfoLaunchConfig))
            {
                return false;
            }

            return Equals((ISteamAppInfoLaunchConfig)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes both string hashes, and a null string contributes 0.
                return ((OSArch?.GetHashCode() ?? 0) * 397) ^ (OSList?.GetHashCode() ?? 0);
            }
        }
    }
}
