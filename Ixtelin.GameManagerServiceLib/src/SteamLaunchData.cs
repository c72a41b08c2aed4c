/*
 * An editable record of one launch choice (architecture, executable and arguments) that turns
 * itself into JSON using Newtonsoft's default settings.
 */
using Newtonsoft.Json;

namespace Ixtelin.GameManagerServiceLib
{
    public record SteamLaunchData
    {
        public string OSArch { get; set; }
        public string LaunchExe { get; set; }
        public string LaunchArg { get; set; }

        public string ToLaunchDataJson() => JsonConvert.SerializeObject(this);
    }
}
