/*
 * Models one launch option read from a SteamKit2 KeyValue tree, and decides when two launch
 * options are the same. The constructor reads description, executable and arguments from child
 * keys and attaches an OS/arch config only when it carries data. Equals records mismatches through
 * AppendToStringBuilder and then returns a result that ignores case. SequenceEqual in
 * SteamKit2AppInfoConfig and the skip-list Contains and Remove calls in SteamKit2AppInfo reach
 * this Equals through the object override, so changes here alter launch selection and config
 * equality.
 */
using System;
using log4net;
using SteamKit2;
using System.Runtime.Serialization;
using System.Text;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// One launch option: executable, arguments, description and an optional OS/arch config.
    /// </summary>
    public class SteamKit2AppInfoLaunchData : SteamKit2DataModelBase, ISteamAppInfoLaunchData, IEquatable<ISteamAppInfoLaunchData>
    {
        [DataMember(Name = "config")]
        private SteamKit2AppInfoLaunchDataConfig config;

        public SteamKit2AppInfoLaunchData(KeyValue launchKeyValue, ILog logger) : base(launchKeyValue, logger)
        {
            // A null key is only logged. Construction goes on, and the values read from the
            // missing children are left to the base class helpers.
            if (launchKeyValue == null && Logger != null)
            {
                Logger.Error("Launch key value is null");
            }

            Description = GetValueOfChildWithName(SteamKit2Resource.Description);
            Executable = GetValueOfChildWithName(SteamKit2Resource.Executable);
            Arguments = GetValueOfChildWithName(SteamKit2Resource.Arguments);


            // The config is built even when its key is missing and kept only if it carries an OS
            // arch or OS list.
            var configVal = new SteamKit2AppInfoLaunchDataConfig(
                    GetChildKeyValueWithName(SteamKit2Resource.Config),
                    logger);

            // A config key with neither value leaves Config null, so this entry compares equal to
            // other entries that also have no config.
            if (configVal.OSArch != null || configVal.OSList != null)
            {
                Config = configVal;
            }
        }

        /// <summary>
        /// The conversion in SteamKit2AppInfoConfig creates uninitialized instances and runs no
        /// constructor at all, so it sets StringBuilder by reflection itself.
        /// </summary>
        private SteamKit2AppInfoLaunchData() { }

        [DataMember(Name = "arguments")]
        public string Arguments { get; set; }

        public ISteamAppInfoLaunchConfig Config
        {
            get => config;
            // Any other ISteamAppInfoLaunchConfig implementation is stored as null.
            set => config = value as SteamKit2AppInfoLaunchDataConfig;
        }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "executable")]
        public string Executable { get; set; }

        /// <summary>
        /// The executable is compared after normalizing slashes and collapsing doubled backslashes,
        /// so "bin/game.exe" equals "bin\\game.exe". Description and arguments are logged using
        /// exact comparison but compared case-insensitively for the result.
        /// </summary>
        public bool Equals(ISteamAppInfoLaunchData other)
        {
            // The builder is replaced even on the early null and same-reference returns, so it
            // never keeps mismatches from an earlier comparison.
            StringBuilder = new StringBuilder();

            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Replace removes non-overlapping pairs from left to right. "a///b" becomes three
            // backslashes and then two, so it still differs from "a/b".
            string thisLaunchExecutable = Executable?.Replace('/', '\\').Replace("\\\\", "\\");
            string otherLaunchExecutable = other.Executable?.Replace('/', '\\').Replace("\\\\", "\\");

            if (!string.Equals(thisLaunchExecutable, otherLaunchExecutable, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Launch Executable", Executable, other.Executable);
            }

            if (!string.Equals(Description, other.Description))
            {
                if (Description != null)
                {
                    AppendToStringBuilder("Description", Description, other.Description);
                }
                else
                {
                    // The literal "null" stands in for this side only; the other value is passed
                    // as it is.
                    AppendToStringBuilder("Description", "null", other.Description);
                }
            }

            if (!string.Equals(Arguments, other.Arguments))
            {
                if (Arguments != null)
                {
                    AppendToStringBuilder("Arguments", Arguments, other.Arguments);
                }
                else
                {
                    AppendToStringBuilder("Arguments", "null", other.Arguments);
                }
            }

            bool launchConfigEquals;

            // These assignments are overwritten by the if/else below; they serve only to log the
            // mismatch.
            if (Config == null && other.Config != null)
            {
                launchConfigEquals = false;
                AppendToStringBuilder("Launch Config", "this config is null", "other config not null");
            }
            // The field and the Config property hold the same value, because the getter returns
            // the field.
            if (config != null && other.Config == null)
            {
                launchConfigEquals = false;
                AppendToStringBuilder("Launch Config", "this config not null", "other config is null");
            }
            if (config == null && other.Config == null)
            {
                launchConfigEquals = true;
            }
            else
            {
                // Static object.Equals returns false when exactly one config is null. Otherwise it
                // calls the config's own Equals, which writes that config's mismatches to its own
                // log, not to this one.
                launchConfigEquals = Equals(config, other.Config);
            }

            // All four parts must match. Executable is checked last, in its normalized form.
            return
                launchConfigEquals &&
                string.Equals(Description, other.Description, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(Arguments, other.Arguments, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(thisLaunchExecutable, otherLaunchExecutable, StringComparison.CurrentCultureIgnoreCase);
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

            // An object that is not an ISteamAppInfoLaunchData is never equal, even when its
            // fields match.
            return !(obj is ISteamAppInfoLaunchData) ? false : Equals((ISteamAppInfoLaunchData)obj);
        }

        /// <summary>
        /// Hashes are taken like Equals: the executable is normalized and case is ignored.
        /// </summary>
        public override int GetHashCode() =>
            ((((Config != null ? Config.GetHashCode() : 0) * 397) ^
            (Description != null ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(Description) : 0)) * 397 ^
            (Executable != null ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(Executable.Replace('/', '\\').Replace("\\\\", "\\")) : 0)) * 397 ^
            (Arguments != null ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(Arguments) : 0);
    }
}
