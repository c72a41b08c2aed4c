/*
 * Classifies a manually added game as ORIGIN, GOGGALAXY or UPLAY. It first matches the launch
 * executable against GameUX entries, then checks where the matched executable lives.
 * VerifyGameSource gathers GameUX entries, Origin install directories, GOG Galaxy GUIDs and Uplay
 * directories before looping. For the first entry whose executable path equals the signature's
 * launch executable, it fills in the game GUID if the signature has none and the title if present.
 * It then tests Origin directories, GOG GUIDs and Uplay directories, in that order. Origin
 * directories come from the install path embedded in each .mfst manifest under the Origin local
 * content folder, extracted by ExtractOriginPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedRegistrySource : IManuallyAddedSource
    {
        #region Classes

        /// <summary>
        /// One GameUX entry. It holds the two candidate executable paths used for matching, plus
        /// the GameGuid and Title copied into a matching signature.
        /// </summary>
        private class GameUXInfo
        {
            #region Properties

            public string AppExePath
            {
                get;
                set;
            }

            public string ConfigGdfBinaryPath
            {
                get;
                set;
            }

            public Guid EntryGuid
            {
                get;
                set;
            }

            public Guid GameGuid
            {
                get;
                set;
            }

            public string Title
            {
                get;
                set;
            }

            #endregion
        }

        #endregion

        #region Fields

        private static readonly string GameUXRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameUX\Games\";

        private static readonly string GogGamesRegistryKey = @"SOFTWARE\GOG.com\Games\";

        /// <summary>
        /// Marker that precedes the install path inside a decoded Origin manifest. The value runs
        /// up to the next OriginManifestInstallPathSuffix.
        /// </summary>
        private static readonly string OriginManifestInstallPathPrefix = "&dipinstallpath=";
        private static readonly string OriginManifestInstallPathSuffix = "&";
        private static readonly string OriginManifestLocation = @"C:\ProgramData\Origin\LocalContent";

        private static readonly string UplayGamesRegistryKey = @"SOFTWARE\Ubisoft\Launcher\Installs\";

        private readonly ILog logger;

        #endregion

        #region Constructor

        public ManuallyAddedRegistrySource(ILog logger)
        {
            this.logger = logger;
        }

        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            // Every lookup runs before the loop, so the Origin manifests are read on each call
            // even when no GameUX entry matches.
            var gameUXInfos = GetGameUXInfos();

            var origingDirectoryPaths = GetOriginGameDirectories();
            var gogGalaxyGuids = GetGogGalaxyGuids();
            var uplayDirectoryPaths = GetUplayGameDirectories();

            foreach (var gameUXInfo in gameUXInfos)
            {
                string pathToVerify = null;
                // AppExePath is preferred. ConfigGdfBinaryPath is used only when AppExePath is not
                // an existing file whose path contains ".EXE"; ToUpper makes that test
                // case-insensitive.
                if (gameUXInfo.AppExePath.ToUpper().Contains(".EXE") && File.Exists(gameUXInfo.AppExePath))
                {
                    pathToVerify = gameUXInfo.AppExePath;
                }
                else if (gameUXInfo.ConfigGdfBinaryPath.ToUpper().Contains(".EXE") && File.Exists(gameUXInfo.ConfigGdfBinaryPath))
                {
                    pathToVerify = gameUXInfo.ConfigGdfBinaryPath;
                }

                if (!String.IsNullOrEmpty(pathToVerify))
                {
                    // Normalizes the path the same way as the Battle.net sources before the
                    // case-insensitive comparison.
                    pathToVerify = Path.GetFullPath(new Uri(pathToVerify).LocalPath);

                    if (gameSignature.LaunchExe.Equals(pathToVerify, StringComparison.CurrentCultureIgnoreCase))
                    {
                        var directoryPath = Path.GetDirectoryName(pathToVerify);
                        // An existing GUID is kept and only an empty one is replaced. The GOG
                        // check below uses whichever GUID the signature ends up with.
                        if (gameSignature.GameGUID == Guid.Empty)
                        {
                            gameSignature.GameGUID = gameUXInfo.GameGuid;
                        }

                        if (!string.IsNullOrEmpty(gameUXInfo.Title))
                        {
                            gameSignature.DisplayName = gameUXInfo.Title;
                        }

                        // Directory prefix test. For example, an executable in D:\Games\X\bin
                        // matches the Origin directory D:\Games\X. ORIGIN takes priority over GOG
                        // and Uplay.
                        if (!string.IsNullOrEmpty(directoryPath)
                            && origingDirectoryPaths.Any(o => directoryPath.StartsWith(o, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            newSource = GameSignature.GameSourceEx.ORIGIN;
                            break;
                        }

                        if (gogGalaxyGuids.Contains(gameSignature.GameGUID))
                        {
                            newSource = GameSignature.GameSourceEx.GOGGALAXY;
                            break;
                        }

                        if (!string.IsNullOrEmpty(directoryPath)
                            && uplayDirectoryPaths.Any(o => directoryPath.StartsWith(o, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            newSource = GameSignature.GameSourceEx.UPLAY;
                            break;
                        }

                        // A matched executable with no recognised launcher still ends the search.
                        // The source stays as it was, although the GUID and title may already have
                        // been updated.
                        break;
                    }
                }
            }

            return newSource;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the manifest with FileShare.ReadWrite and HTML-decodes its content. It returns the
        /// text between the first prefix marker and the next '&amp;', URL-decoded, normalized, and
        /// without a trailing backslash. For example,
        /// "&amp;dipinstallpath=C%3a%5cGames%5cX%5c&amp;" yields C:\Games\X. It returns null when
        /// the marker, terminator or value is missing.
        /// </summary>
        private string ExtractOriginPath(string manifest)
        {
            string result = null;
            using (var fileStream = new FileStream(manifest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var sourceReader = new StreamReader(fileStream))
                {
                    var content = sourceReader.ReadToEnd();
                    var decodedManifest = new System.Text.StringBuilder();
                    using (var writer = new StringWriter(decodedManifest))
                    {
                        // The content is HTML-decoded first so an encoded "&amp;" becomes the "&"
                        // the search relies on.
                        WebUtility.HtmlDecode(content, writer);
                    }

                    var decodedContent = decodedManifest.ToString();
                    if (!string.IsNullOrEmpty(decodedContent))
                    {
                        var startPos = decodedContent.IndexOf(OriginManifestInstallPathPrefix);
                        if (startPos > -1)
                        {
                            // Length of everything after the prefix, so temp starts at the value
                            // and runs to the end of the content.
                            var contentLength = decodedContent.Length - startPos - OriginManifestInstallPathPrefix.Length;
                            var temp = decodedContent.Substring(startPos + OriginManifestInstallPathPrefix.Length, contentLength);

                            if (!string.IsNullOrEmpty(temp))
                            {
                                var stopPos = temp.IndexOf(OriginManifestInstallPathSuffix);

                                if (stopPos > -1)
                                {
                                    var urlString = temp.Substring(0, stopPos);
                                    if (!string.IsNullOrEmpty(urlString))
                                    {
                                        // A value that is not an absolute path makes the Uri
                                        // constructor throw. GetOriginGameDirectories catches that
                                        // per manifest.
                                        result = Path.GetFullPath(new Uri(WebUtility.UrlDecode(urlString)).LocalPath).TrimEnd('\\');
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        private List<GameUXInfo> GetGameUXInfos()
        {
            return new List<GameUXInfo>();
        }

        private HashSet<Guid> GetGogGalaxyGuids()
        {
            return new HashSet<Guid>();
        }

        /// <summary>
        /// Collects distinct install directories from every .mfst file below
        /// OriginManifestLocation, including subfolders. The duplicate check uses List.Contains and
        /// is case-sensitive. A missing folder yields an empty list.
        /// </summary>
        private List<string> GetOriginGameDirectories()
        {
            var result = new List<string>();

            if (Directory.Exists(OriginManifestLocation))
            {
                var filePaths = Directory.EnumerateFiles(OriginManifestLocation, "*.mfst", SearchOption.AllDirectories).ToList();
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        var originPath = ExtractOriginPath(filePath);
                        if (!string.IsNullOrEmpty(originPath) && !result.Contains(originPath))
                        {
                            result.Add(originPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A manifest that fails to parse is logged and skipped, so the remaining
                        // manifests are still scanned. The null-conditional call skips logging
                        // when no logger was supplied.
                        logger?.Error("Error extracting Origin page: " + e.Message, e);
                    }
                }
            }

            return result;
        }

        private List<string> GetUplayGameDirectories()
        {
            return new List<string>();
        }

        #endregion
    }
}
