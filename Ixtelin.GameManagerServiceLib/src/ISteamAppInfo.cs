/*
 * Models Steam app info as nested read/write interfaces. The common section holds the name, game
 * id, icon and type. The config section holds the install directory and the launch entries. Each
 * launch entry holds arguments, executable, description and an OS and architecture config. Every
 * interface implements IEquatable of itself, so instances can be compared by value.
 */
using static Ixtelin.GameScannerCommon.Common;
using System.Collections.Generic;
using Non = ValveKeyValue;

namespace Ixtelin.GameManagerServiceLib
{
    public interface ISteamAppInfo : System.IEquatable<ISteamAppInfo>
    {
        ISteamAppInfoCommon Common { get; set; }
        ISteamAppInfoConfig Config { get; set; }

        bool ContainsLaunchData();
        /// <summary>
        /// The OS is required; the architecture and a list of launch entries to skip are optional
        /// and default to null.
        /// </summary>
        ISteamAppInfoLaunchData GetLaunchData(string os, string osArch = null, List<ISteamAppInfoLaunchData> skip = null);
        /// <summary>
        /// Both filters are optional, so calling it with no arguments applies neither filter.
        /// </summary>
        List<ISteamAppInfoLaunchData> GetMatchingLaunchDatas(string os = null, string osArch = null);
    }

    public interface ISteamAppInfoCommon : System.IEquatable<ISteamAppInfoCommon>
    {
        string ClientIcon { get; set; }
        string GameId { get; set; }
        string Name { get; set; }
        string Type { get; set; }
    }

    public interface ISteamAppInfoConfig : System.IEquatable<ISteamAppInfoConfig>
    {
        string InstallDir { get; set; }
        List<ISteamAppInfoLaunchData> GetLaunch();
    }

    public interface ISteamAppInfoLaunchConfig : System.IEquatable<ISteamAppInfoLaunchConfig>
    {
        string OSArch { get; set; }
        /// <summary>
        /// The OS list is a single string rather than a collection.
        /// </summary>
        string OSList { get; set; }
    }

    public interface ISteamAppInfoLaunchData : System.IEquatable<ISteamAppInfoLaunchData>
    {
        string Arguments { get; set; }
        ISteamAppInfoLaunchConfig Config { get; set; }
        string Description { get; set; }
        string Executable { get; set; }
    }
}
