/*
 * Static helpers that find locations relative to the running assembly and the user's home
 * directory. They return the assembly's version, the per-user Application Support folder, and a
 * Resources folder that sits beside the assembly's directory.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Ixtelin.GameManagerServiceLib
{
    internal class GMSUtil
    {
        /// <summary>
        /// Prefers ProductVersion and parses FileVersion otherwise. new Version throws if
        /// FileVersion is null or malformed, so callers see that exception.
        /// </summary>
        public static System.Version GetAsmVersion()
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

            string ver = fvi.FileVersion;
            string prodVer = fvi.ProductVersion;
            // Version needs "major.minor[.build[.revision]]". A ProductVersion like "1.2.3-beta",
            // or a null one, falls back to the FileVersion.
            System.Version parsedVersion;
            if (!System.Version.TryParse(prodVer, out parsedVersion))
                parsedVersion = new System.Version(ver);
            return parsedVersion;
        }
        /// <summary>
        /// UserProfile is the home directory, so this yields
        /// "~/Library/Application Support".
        /// </summary>
        public static string GetUserApplicationSupportDirectory()
        {
            var homeDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            var library = Path.Combine(homeDirectory, "Library");
            var userDataDir = Path.Combine(library, "Application Support");
            return userDataDir;
        }
        /// <summary>
        /// Swaps the last directory of the assembly path for Resources, so an assembly in /a/b/bin
        /// gives /a/b/Resources. If that directory does not exist, it is returned unchanged.
        /// </summary>
        public static string GetExecutingAssemblyResources()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var di = new DirectoryInfo(dir);
            if(di.Exists)
            {
                dir = Path.Combine(di.Parent.FullName,"Resources");
            }
            return dir;
        }
    }
}
