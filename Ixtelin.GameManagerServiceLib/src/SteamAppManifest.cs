using System.Runtime.Serialization;
using System.Security;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Maps the appstate block of a Steam app manifest.
    /// </summary>
    [DataContract(Name = "appstate")]
    public class SteamAppManifest
    {
        [DataMember(Name = "appid")]
        public string AppId { get; set; }

        [DataMember(Name = "installdir")]
        public string InstallDirectory { get; set; }

        /// <summary>
        /// A game counts as installed only when the Installed flag is set and the MissingFiles flag
        /// is not.
        /// </summary>
        public bool IsInstalled => StateFlags.HasFlag(SteamStateFlags.Installed) && !StateFlags.HasFlag(SteamStateFlags.MissingFiles);

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Official documentation can be found here:
        ///     https://partner.steamgames.com/doc/store/getapps#AppStates
        /// </summary>
        [DataMember(Name = "StateFlags")]
        public SteamStateFlags StateFlags { get; set; }

        /// <summary>
        /// Read as a long, because install sizes can exceed the int range.
        /// </summary>
        [DataMember(Name = "SizeOnDisk")]
        public long SizeOnDisk { get; set; }

        // This is here for data structure completeness, but we don't need or use any of the sub key data
        [DataMember(Name = "userconfig")]
        public SteamUserConfig UserConfig { get; set; }
    }
}
