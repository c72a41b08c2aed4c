/*
 * Holds an app's "config" section: its install directory and its launch entries. When built from a
 * KeyValue node, InstallDir is read from the node and each child of the launch node is wrapped in
 * a SteamKit2AppInfoLaunchData. For data-contract serialization, LaunchData is not itself a
 * member. OnSerializing copies it into the private SteamAppInfoLaunch structure, whose
 * SteamAppInfoLaunchData-typed properties act as fixed slots. OnDeserialized copies the populated
 * slots back. Equality compares the launch lists in order and compares install directories after
 * normalizing them to full backslash paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using log4net;
using SteamKit2;
using System.Runtime.Serialization.Formatters;
using System.Reflection;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "config")]
    public class SteamKit2AppInfoConfig : SteamKit2DataModelBase, ISteamAppInfoConfig, IEquatable<ISteamAppInfoConfig>
    {
        /// <summary>
        /// Serialized form of LaunchData. It is filled only by OnSerializing and read only by
        /// OnDeserialized.
        /// </summary>
        [DataMember(Name = "launch")]
        private SteamAppInfoLaunch launch;

        public SteamKit2AppInfoConfig(KeyValue configKeyValue, ILog logger) : base(configKeyValue, logger)
        {

            if (configKeyValue == null && Logger != null)
            {
                Logger.Error("Config Key Value is null");
            }

            InstallDir = GetValueOfChildWithName(SteamKit2Resource.InstallDirectory);

            LaunchData = PopulateLaunches();
        }

        private SteamKit2AppInfoConfig() { }

        [DataMember(Name = "installdir")]
        public string InstallDir { get; set; }

        /// <summary>
        /// Not a data member, so it survives serialization only through the launch field.
        /// </summary>
        public List<ISteamAppInfoLaunchData> LaunchData { get; set; }

        public bool Equals(ISteamAppInfoConfig other)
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

            bool launchDataEquals;
            List<ISteamAppInfoLaunchData> launchData = GetLaunch();
            List<ISteamAppInfoLaunchData> otherLaunchData = other.GetLaunch();

            // Two null lists are equal, and exactly one null list is unequal. Otherwise
            // SequenceEqual compares element by element in order, so the same entries in a
            // different order do not match.
            if (launchData == null &&
                otherLaunchData == null)
            {
                launchDataEquals = true;
            }
            else if (launchData == null &&
                otherLaunchData != null)
            {
                launchDataEquals = false;
            }
            else if (launchData != null &&
                otherLaunchData == null)
            {
                launchDataEquals = false;
            }
            else
            {
                launchDataEquals = launchData.SequenceEqual(otherLaunchData);
            }

            int launchDataCount = launchData != null ? launchData.Count : 0;
            int otherLaunchDataCount = otherLaunchData != null ? otherLaunchData.Count : 0;


            // A mismatch is recorded only when the counts differ. Lists of equal length with
            // different contents add nothing to the builder.
            if (!launchDataEquals && launchDataCount != otherLaunchDataCount)
            {
                AppendToStringBuilder("Launch Data:", string.Format("Count: {0}", launchDataCount), string.Format("Count: {0}", otherLaunchDataCount));
            }

            // Forward slashes become backslashes and the path is made absolute. For example,
            // "C:/Games/X" becomes "C:\Games\X", while a relative value is resolved against the
            // current directory. A null or empty value is left as it is.
            var thisInstallDirectory = string.IsNullOrEmpty(InstallDir) ? InstallDir : Path.GetFullPath(InstallDir.Replace('/', '\\'));
            var otherInstallDirectory = string.IsNullOrEmpty(other.InstallDir) ? other.InstallDir : Path.GetFullPath(other.InstallDir.Replace('/', '\\'));

            if (!string.Equals(thisInstallDirectory, otherInstallDirectory, StringComparison.CurrentCultureIgnoreCase))
            {
                AppendToStringBuilder("Install Directory", InstallDir, other.InstallDir);
            }



            return launchDataEquals &&
                   string.Equals(thisInstallDirectory, otherInstallDirectory, StringComparison.CurrentCultureIgnoreCase);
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

            return !(obj is ISteamAppInfoConfig) ? false : Equals((ISteamAppInfoConfig)obj);
        }

        /// <summary>
        /// Only InstallDir feeds the hash, normalized the same way as in Equals and hashed without
        /// regard to case. Launch data plays no part in it. Null gives 0.
        /// </summary>
        public override int GetHashCode() =>
            (InstallDir != null ? StringComparer.CurrentCultureIgnoreCase.GetHashCode(InstallDir.Length == 0 ? InstallDir : Path.GetFullPath(InstallDir.Replace('/', '\\'))) : 0) * 397;


        public List<ISteamAppInfoLaunchData> GetLaunch()
        {
            return LaunchData;
        }


        /// <summary>
        /// Converts the deserialized launch structure into the launch data list.
        /// Each populated launch entry is found through reflection and copied into a new launch data object.
        /// </summary>
        private List<ISteamAppInfoLaunchData> ConvertSteamAppInfoLaunchData(SteamAppInfoLaunch value)
        {

            // The output order follows the order in which reflection returns the properties.
            List<ISteamAppInfoLaunchData> convertedData = new List<ISteamAppInfoLaunchData>();

            try
            {
                // Get the populated launch entries of the launch structure
                var properties = value.GetType().GetProperties().Where(props => props.PropertyType == typeof(SteamAppInfoLaunchData) && props.GetValue(value) != null)
                    .ToList();
                

                foreach (var p in properties)
                {
                    // Convert
                    if (p.GetValue(value) is SteamAppInfoLaunchData)
                    {

                        SteamAppInfoLaunchData steamInfo = (SteamAppInfoLaunchData)p.GetValue(value);
                        // These objects are created without running a constructor, so the
                        // KeyValue-based setup and any field initializers are skipped. Because of
                        // that, the StringBuilder field is assigned through reflection on the next
                        // line.
                        var convertedObject = (SteamKit2AppInfoLaunchData)FormatterServices.GetSafeUninitializedObject(typeof(SteamKit2AppInfoLaunchData));
                        convertedObject.GetType().GetField("StringBuilder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(convertedObject, new System.Text.StringBuilder());


                        if (steamInfo.Config != null)
                        {
                            var newLaunchConfigData = (SteamKit2AppInfoLaunchDataConfig)FormatterServices.GetSafeUninitializedObject(typeof(SteamKit2AppInfoLaunchDataConfig));
                            newLaunchConfigData.OSArch = steamInfo.Config.OSArch;
                            newLaunchConfigData.OSList = steamInfo.Config.OSList;
                            newLaunchConfigData.GetType().GetField("StringBuilder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(newLaunchConfigData, new System.Text.StringBuilder());

                            convertedObject.Config = newLaunchConfigData;
                        }

                        convertedObject.Description = steamInfo.Description;
                        convertedObject.Executable = steamInfo.Executable;
                        convertedObject.Arguments = steamInfo.Arguments;
                        convertedData.Add(convertedObject);
                    }
                }

            }
            catch (Exception)
            {
                throw;
            }

            return convertedData;
        }

        /// <summary>
        /// Copies the launch entries into the fixed property slots of a new SteamAppInfoLaunch.
        /// Entries beyond the slot count are dropped: with 5 entries and 3 slots, only the first
        /// three are kept. Each entry copied must be non-null, because its Config is read.
        /// </summary>
        private SteamAppInfoLaunch ConvertSteamKit2DataToSteamAppInfoLaunch(List<ISteamAppInfoLaunchData> value)
        {

            int launchDataAmount = value.Count;

            var basicLaunchData = new SteamAppInfoLaunch();

            List<PropertyInfo> properties = basicLaunchData.GetType().GetProperties()
                .Where(props => props.PropertyType == typeof(SteamAppInfoLaunchData)).Select(c => c).ToList();

            int maxLaunchDataAmount = properties.Count();

            if (launchDataAmount > maxLaunchDataAmount)
            {
                launchDataAmount = maxLaunchDataAmount;
            }

            for (int i = 0; i < launchDataAmount; i++)
            {
                ISteamAppInfoLaunchData data = value[i];

                SteamAppInfoLaunchConfig config = null;

                if (data.Config != null)
                {
                    config = new SteamAppInfoLaunchConfig
                    {
                        OSArch = data.Config.OSArch,
                        OSList = data.Config.OSList
                    };

                }

                SteamAppInfoLaunchData result = new SteamAppInfoLaunchData
                {
                    Config = config,
                    Description = data.Description,
                    Executable = data.Executable,
                    Arguments = data.Arguments
                };

                // The i-th entry goes into the i-th property, in the order reflection lists them.
                properties[i].SetValue(basicLaunchData, result);
            }

            return basicLaunchData;
        }

        /// <summary>
        /// Runs after data-contract deserialization, which does not call the KeyValue constructor.
        /// It is the only place LaunchData is restored. If no launch member was read, LaunchData
        /// stays null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (launch != null)
            {
                LaunchData = ConvertSteamAppInfoLaunchData(launch);
            }
        }

        /// <summary>
        /// Fills the launch member from LaunchData just before serialization. A null LaunchData
        /// leaves launch unchanged.
        /// </summary>
        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            if (LaunchData != null)
            {
                launch = ConvertSteamKit2DataToSteamAppInfoLaunch(LaunchData);
            }
        }

        /// <summary>
        /// Wraps each child of the launch node in order. When the launch node is missing, it
        /// returns an empty list rather than null.
        /// </summary>
        private List<ISteamAppInfoLaunchData> PopulateLaunches()
        {
            KeyValue launchKeyValue = GetChildKeyValueWithName(SteamKit2Resource.Launch);
            List<ISteamAppInfoLaunchData> launchData = new List<ISteamAppInfoLaunchData>();

            if (launchKeyValue != null)
            {
                launchData = launchKeyValue.Children.Select(launchChild =>
                    new SteamKit2AppInfoLaunchData(launchChild, Logger) as ISteamAppInfoLaunchData).ToList();
            }

            return launchData;
        }
    }
}
