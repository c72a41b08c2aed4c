/*
 * Models one Epic Games launcher manifest read by Newtonsoft.Json, with each property bound to its
 * JSON key through JsonProperty. It also derives two values: a product ID taken from the first
 * base URL, and a launcher URI built from the app name. Neither derived member throws; the ID
 * falls back to AppName and the URI to an empty string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.GameManagerServiceLib
{
    public class EpicGameManifest
    {
        /// <summary>
        /// The boolean keys in the JSON carry a leading "b" that the property names drop, and the
        /// attribute keeps that mapping, so renaming a property does not change which key is read.
        /// </summary>
        [JsonProperty(propertyName: "bIsIncompleteInstall")]
        public bool IsIncompleteInstall { get; set; }

        [JsonProperty(propertyName: "LaunchExecutable")]
        public string LaunchExecutable { get; set; }

        [JsonProperty(propertyName: "LaunchCommand")]
        public string LaunchCommand { get; set; }

        [JsonProperty(propertyName: "ManifestHash")]
        public string ManifestHash { get; set; }

        [JsonProperty(propertyName: "bIsApplication")]
        public bool IsApplication { get; set; }

        [JsonProperty(propertyName: "bIsExecutable")]
        public bool IsExecutable { get; set; }

        [JsonProperty(propertyName: "bLaunchElevated")]
        public bool LaunchElevated { get; set; }

        [JsonProperty(propertyName: "BaseURLs")]
        public List<string> BaseURLs { get; set; }

        [JsonProperty(propertyName: "AppCategories")]
        public List<string> AppCategories { get; set; }

        [JsonProperty(propertyName: "InstallationGuid")]
        public string InstallationGuid { get; set; }

        [JsonProperty(propertyName: "InstallLocation")]
        public string InstallLocation { get; set; }

        [JsonProperty(propertyName: "AppName")]
        public string AppName { get; set; }

        [JsonProperty(propertyName: "MainGameAppName")]
        public string MainGameAppName { get; set; }

        [JsonProperty(propertyName: "DisplayName")]
        public string DisplayName { get; set; }

        [JsonProperty(propertyName: "AppVersionString")]
        public string AppVersionString { get; set; }

        [JsonProperty(propertyName: "InstallSize")]
        public long InstallSize { get; set; }

        /// <summary>
        /// Returns the next-to-last segment of BaseURLs[0] split on "/". For "a/b/c/" the parts are
        /// "a", "b", "c", "" and the result is "c"; for "a/b/c" it is "b". AppName is returned
        /// instead, and may itself be null, in these cases: no base URLs, fewer than two parts, an
        /// empty segment in that position, or any exception such as a null first URL.
        /// </summary>
        public string ProductId
        {
            get
            {
                try
                {
                    if (BaseURLs == null || BaseURLs.Count == 0)
                        return AppName;

                    string[] splittedPath = BaseURLs[0].Split("/");
                    if (splittedPath == null || splittedPath.Count() < 2 || string.IsNullOrEmpty(splittedPath[splittedPath.Count() - 2]))
                    {
                        return AppName;
                    }

                    return splittedPath[splittedPath.Count() - 2];
                }
                catch
                {
                    return AppName;
                }
            }
        }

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
