/*
 * Describes one launchable file listed in an itch.io verdict, read from JSON. It answers what
 * ItchVerdictData needs when choosing among several files: the file's full path under a base
 * folder, whether it is 64-bit, and whether it is a Windows build.
 */
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using System;
using System.IO;

namespace Ixtelin.GameManagerServiceLib
{
    [JsonObject]
    public class ItchCandidateData
    {
        private static readonly string Arch32 = "386";
        private static readonly string Arch64 = "amd64";
        private static readonly string WindowsFlavor = "windows";

        [JsonProperty(propertyName: "arch")]
        public string Arch { get; set; }

        [JsonProperty(propertyName: "flavor")]
        public string Flavor { get; set; }

        [JsonProperty(propertyName: "path")]
        public string Path { get; set; }

        public string GetPath(string basePath)
        {
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(Path))
            {
                return string.Empty;
            }

            // System.IO is spelled out because the Path property hides the type name here. If Path
            // is rooted, Path.Combine returns it alone and the base folder is ignored.
            var result = System.IO.Path.Combine(basePath.CanonizePath(), Path);
            return result?.CanonizePath();
        }

        public bool Is64Bit()
        {
            // Only "amd64", in any case, counts as 64-bit; "386", any other value and null all
            // give false.
            return Arch?.Equals(Arch64, StringComparison.CurrentCultureIgnoreCase) ?? false;
        }

        public bool IsWindows()
        {
            return Flavor?.Equals(WindowsFlavor, StringComparison.CurrentCultureIgnoreCase) ?? false;
        }
    }
}
