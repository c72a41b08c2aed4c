/*
 * Holds one SteamGame table row as plain strings, with LaunchData kept as a JSON array that
 * GetLaunchData parses back into SteamLaunchData objects.
 */
using Newtonsoft.Json;

namespace Ixtelin.GameManagerServiceLib
{
    public class SteamAppForDB
    {
        public string SteamGameId { get; set; }

        public string GameName { get; set; }

        public string InstallDir { get; set; }

        public string LaunchData { get; set; }

        public string GameIcon { get; set; }

        public List<SteamLaunchData> GetLaunchData()
        {
            return JsonConvert.DeserializeObject<List<SteamLaunchData>>(this.LaunchData);
        }

    }


}
