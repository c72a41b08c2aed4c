/*
 * Holds what the macOS scan reads from one application bundle: name, short version, bundle
 * identifier, bundle path and the DTPlatformName value, in constructor order. GetLaunchUrl builds
 * an Epic Games launcher URI from AppName, or returns an empty string when the name is null or
 * empty.
 */
namespace Ixtelin.GameManagerServiceLib
{
    public class MacAppGame
    {
        public MacAppGame(string name, string version, string identifier, string install, string gameinfo)
        {
            AppName = name;
            AppVersion = version;
            AppIdentifier = identifier;
            InstallLocation = install;
            GameInfo = gameinfo;
        }

        public string AppIdentifier { get; set; }

        public string AppName { get; set; }

        public string AppVersion { get; set; }

        public string InstallLocation { get; set; }

        public string GameInfo { get; set; }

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
