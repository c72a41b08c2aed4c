/*
 * Maps the numbered launch entries "0" to "15" of a Steam app-info config onto sixteen fixed
 * properties, one slot each. SteamAppInfoConfig.GetLaunch reads these properties by reflection, so
 * adding or removing a property changes how many items that list holds. A key above "15" has no
 * property to land in.
 */
using System.Runtime.Serialization;

namespace Ixtelin.GameManagerServiceLib
{
    [DataContract(Namespace = "", Name = "launch")]
    public class SteamAppInfoLaunch
    {
        /// <summary>
        /// The serializer matches the element by the string in Name; the property name itself plays
        /// no part in reading.
        /// </summary>
        [DataMember(Name = "0")]
        public SteamAppInfoLaunchData LaunchData0 { get; set; }

        [DataMember(Name = "1")]
        public SteamAppInfoLaunchData LaunchData1 { get; set; }

        [DataMember(Name = "2")]
        public SteamAppInfoLaunchData LaunchData2 { get; set; }

        [DataMember(Name = "3")]
        public SteamAppInfoLaunchData LaunchData3 { get; set; }

        [DataMember(Name = "4")]
        public SteamAppInfoLaunchData LaunchData4 { get; set; }

        [DataMember(Name = "5")]
        public SteamAppInfoLaunchData LaunchData5 { get; set; }

        [DataMember(Name = "6")]
        public SteamAppInfoLaunchData LaunchData6 { get; set; }

        [DataMember(Name = "7")]
        public SteamAppInfoLaunchData LaunchData7 { get; set; }

        [DataMember(Name = "8")]
        public SteamAppInfoLaunchData LaunchData8 { get; set; }

        [DataMember(Name = "9")]
        public SteamAppInfoLaunchData LaunchData9 { get; set; }

        [DataMember(Name = "10")]
        public SteamAppInfoLaunchData LaunchData10 { get; set; }

        [DataMember(Name = "11")]
        public SteamAppInfoLaunchData LaunchData11 { get; set; }

        [DataMember(Name = "12")]
        public SteamAppInfoLaunchData LaunchData12 { get; set; }

        [DataMember(Name = "13")]
        public SteamAppInfoLaunchData LaunchData13 { get; set; }

        [DataMember(Name = "14")]
        public SteamAppInfoLaunchData LaunchData14 { get; set; }

        [DataMember(Name = "15")]
        public SteamAppInfoLaunchData LaunchData15 { get; set; }
    }
}
