// Stand-in for SteamKit2 (the Steam network client library), which is not available here.
// Written from the project's call sites; it does not contact the Steam network.

using System;
using System.Globalization;
using System.IO;

namespace SteamKit2.Internal
{
    /// <summary>
    /// Where the stand-in's Steam product info comes from: a folder named by the environment
    /// variable STEAM_APPINFO_DIR, holding one Valve KeyValues text file per app, named
    /// "&lt;appid&gt;.vdf". With the variable unset or empty, no app is known. The folder is
    /// looked up on every request.
    /// </summary>
    public static class AppInfoDirectory
    {
        public const string EnvironmentVariable = "STEAM_APPINFO_DIR";

        /// <summary>The parsed file of the app, or null when there is none or it does not parse.</summary>
        internal static KeyValue Load(uint appId)
        {
            string folder = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }

            string path = Path.Combine(folder, appId.ToString(CultureInfo.InvariantCulture) + ".vdf");
            if (!File.Exists(path))
            {
                return null;
            }

            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                DebugLog.WriteLine("AppInfoDirectory", "Cannot read " + path + ": " + ex.Message);
                return null;
            }

            KeyValue keyValues = KeyValue.LoadFromString(text);
            if (keyValues == null)
            {
                DebugLog.WriteLine("AppInfoDirectory", "Not valid KeyValues text: " + path);
            }

            return keyValues;
        }
    }
}
