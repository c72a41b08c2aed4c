/*
 * Holds the data parsed for one Uplay game: its name, id, executables, localization tables and an
 * optional third-party platform.
 */
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public class UplayConfigurationData
    {
        public string GameId { get; set; }

        public string GameNameIdentifier { get; set; }

        public Dictionary<string, Dictionary<string, string>> Localizations { get; set; }

        public string Name { get; set; }

        public List<UplayConfigurationExecutable> OfflineExecutable { get; set; }

        public List<UplayConfigurationExecutable> OnlineExecutable { get; set; }

        public string ThirdPartyPlatform { get; set; }

        /// <summary>
        /// A null or empty GameId gives an empty string; otherwise the id follows the uplay launch
        /// prefix and "/0" is appended, so id 5 ends in "/5/0".
        /// </summary>
        public string GetLaunchUrl()
        {
            if (string.IsNullOrEmpty(GameId))
            {
                return string.Empty;
            }

            return "uplay://launch/" + GameId + "/0";
        }
    }
}
