/*
 * Holds one entry of the launcher's installed-games list and builds the same launcher URI as
 * EpicGameManifest.GetLaunchUrl from AppName, or an empty string when AppName is null or empty.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class EpicInstalledGame
    {
        public string AppID { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string InstallLocation { get; set; }

        public string GetLaunchUrl()
        {
            if (string.IsNullOrEmpty(AppName))
            {
                return string.Empty;
            }
            return $"com.epicgames.launcher://apps/{AppName}?action=launch&silent=true";
        }
    }
}
