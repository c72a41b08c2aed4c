/*
 * Holds one Twitch game's id, title, file path and registry location, and builds its launch URI
 * from the id.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class TwitchGameData
    {
        public TwitchGameData(string id, string title, string filePath, string registryKey, string registryValue)
        {
            Id = id;
            Title = title;
            FilePath = filePath;
            RegistryKey = registryKey;
            RegistryValue = registryValue;
        }

        public string FilePath { get; set; }

        public string Id { get; set; }

        public string RegistryKey { get; set; }

        public string RegistryValue { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// A null or empty Id yields an empty string rather than a URI; otherwise the id is
        /// appended to the fuel-launch scheme prefix.
        /// </summary>
        public string GetLaunchUrl()
        {
            if (string.IsNullOrEmpty(Id))
            {
                return string.Empty;
            }

            return "twitch://fuel-launch/" + Id;
        }
    }
}
