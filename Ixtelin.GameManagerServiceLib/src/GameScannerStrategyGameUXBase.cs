/*
 * Base for strategies that find games through the Windows GameUX registry data. It supplies
 * registry key constants for GameUX, GOG, Uplay and uninstall entries, plus virtual helpers that
 * derived scans call to gather game entries and per-launcher install data.
 * GetOriginGameDirectories reads the Origin manifests under the local content folder and extracts
 * each install directory, so a derived scan can recognise Origin games by their executable's
 * folder. GameUXInfo is the record the entry lookup returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public abstract class GameScannerStrategyGameUXBase : GameScannerStrategyBase
    {
        /// <summary>
        /// Protected so derived strategies can use the same relative registry paths.
        /// </summary>
        protected static readonly string GameUXRegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\GameUX\\Games\\";

        /// <summary>
        /// Format string that appends _is1 to a GOG game ID; for example, 1234 gives 1234_is1.
        /// </summary>
        private static readonly string GogGalaxyUninstallGameKeyStringFormat = "{0}_is1";
        protected static readonly string GogGamesRegistryKey = "SOFTWARE\\GOG.com\\Games\\";

        /// <summary>
        /// The install directory is the text between this prefix and the next &amp; after it in a
        /// manifest.
        /// </summary>
        private static readonly string OriginManifestInstallPathPrefix = "&dipinstallpath=";
        private static readonly string OriginManifestInstallPathSuffix = "&";
        /// <summary>
        /// This is a fixed local path, so manifests stored anywhere else are not read.
        /// </summary>
        private static readonly string OriginManifestLocation = "C:\\ProgramData\\Origin\\LocalContent";

        /// <summary>
        /// The same uninstall path in two forms, one with the HKEY_LOCAL_MACHINE hive name and one
        /// without a hive.
        /// </summary>
        private static readonly string UninstallRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        private static readonly string UninstallRegistrySubKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";

        protected static readonly string UplayGamesRegistryKey = "SOFTWARE\\Ubisoft\\Launcher\\Installs\\";
        private static readonly string UplayUninstallGameKey = "Uplay Install ";

        protected GameScannerStrategyGameUXBase( IGameScannerStrategyDependencies dependencies )
            : base( dependencies )
        {
        }

        /// <summary>
        /// Virtual so derived strategies can supply their own entries; an exception is logged
        /// through LogMessage and the dictionary built so far is returned instead of being thrown.
        /// </summary>
        protected virtual Dictionary<Guid, GameScannerStrategyGameUXBase.GameUXInfo> GetGameUXInfos( IGameListAndSettingsManager gameListAndSettingsManager, Dictionary<GameScanGuidMapping, ConcurrentDictionary<string, Guid>> specialGuidMappings, Dictionary<string, Guid> egidNameGuids )
        {
            Dictionary<Guid, GameUXInfo> gameUxInfos = new Dictionary<Guid, GameUXInfo>();
           
            try
            {
            }
            catch ( Exception ex )
            {
                LogMessage( ex.Message );
            }
            return gameUxInfos;
        }
        protected virtual Dictionary<Guid, string> GetGogGalaxyGuids()
        {
            return new Dictionary<Guid, string>();
        }

        protected string GetGogGalaxyManufacturer( string gogGameId )
        {
            if ( string.IsNullOrEmpty( gogGameId ) )
            {
                return null;
            }
            string.Format( GogGalaxyUninstallGameKeyStringFormat, gogGameId );
            return null;
        }

        /// <summary>
        /// Returns distinct Origin install directories, without trailing backslashes, read from
        /// every .mfst file under the manifest folder; the list is empty if that folder is missing.
        /// </summary>
        protected virtual List<string> GetOriginGameDirectories()
        {
            List<string> installDirectories = new List<string>();
            try
            {
                if ( Directory.Exists( OriginManifestLocation ) )
                {
                    // ToList takes the whole file list before any manifest is opened. Each file is
                    // opened with FileShare.ReadWrite so it can still be read while another
                    // process has it open for writing.
                    foreach ( string manifestPath in Directory.EnumerateFiles( OriginManifestLocation, "*.mfst", SearchOption.AllDirectories ).ToList() )
                    {
                        using ( Stream stream = new FileStream( manifestPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
                        {
                            using ( TextReader textReader = new StreamReader( stream ) )
                            {
                                string manifestText = textReader.ReadToEnd();
                                StringBuilder stringBuilder = new StringBuilder();
                                using ( TextWriter writer = new StringWriter(stringBuilder) )
                                {
                                    // The manifest text is HTML-decoded first, so an encoded
                                    // "&amp;" separator becomes the plain "&" searched for below.
                                    WebUtility.HtmlDecode(manifestText, writer);
                                }
                                string decodedManifest = stringBuilder.ToString();
                                if ( !string.IsNullOrEmpty( decodedManifest ) )
                                {
                                    // Only the first occurrence of the prefix is used, so each
                                    // manifest yields at most one directory.
                                    int prefixIndex = decodedManifest.IndexOf( GameScannerStrategyGameUXBase.OriginManifestInstallPathPrefix );
                                    if ( prefixIndex > -1 )
                                    {
                                        // Takes everything after the prefix; the length argument
                                        // works out to the rest of the string.
                                        string afterPrefix = decodedManifest.Substring( prefixIndex + GameScannerStrategyGameUXBase.OriginManifestInstallPathPrefix.Length, decodedManifest.Length - prefixIndex - GameScannerStrategyGameUXBase.OriginManifestInstallPathPrefix.Length );
                                        if ( !string.IsNullOrEmpty( afterPrefix ) )
                                        {
                                            int suffixIndex = afterPrefix.IndexOf( GameScannerStrategyGameUXBase.OriginManifestInstallPathSuffix );
                                            // With no & after the prefix the value is
                                            // unterminated, and the manifest contributes nothing.
                                            if ( suffixIndex > -1 )
                                            {
                                                string encodedInstallPath = afterPrefix.Substring( 0, suffixIndex );
                                                try
                                                {
                                                    if ( !string.IsNullOrEmpty( encodedInstallPath ) )
                                                    {
                                                        // Example: C%3a%5cGames%5cFoo%5c URL-decodes to
                                                        // C:\Games\Foo\, the Uri's local path is the same,
                                                        // and trimming gives C:\Games\Foo. A value that is
                                                        // not an absolute URI makes the Uri constructor
                                                        // throw; the catch below logs that and moves on to
                                                        // the next manifest.
                                                        string installDirectory = Path.GetFullPath( new Uri( WebUtility.UrlDecode( encodedInstallPath ) ).LocalPath ).TrimEnd( new[] { '\\' } );
                                                        // Duplicates are removed using the list's default
                                                        // case-sensitive string comparison.
                                                        if ( !string.IsNullOrEmpty( installDirectory ) && !installDirectories.Contains( installDirectory ) )
                                                        {
                                                            installDirectories.Add( installDirectory );
                                                        }
                                                    }
                                                }
                                                catch ( Exception ex )
                                                {
                                                    this.LogMessage( "Getting Origin path failed: " + ex.Message );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                // A failure outside the per-path try, such as one while reading a manifest,
                // discards every directory found so far and returns an empty list.
                installDirectories = new List<string>();
                this.LogMessage( "Error getting Origin Install Directories: " + ex.Message );
            }
            return installDirectories;
        }

        protected virtual List<Tuple<string, string>> GetUplayGameDirectories()
        {
            return new List<Tuple<string, string>>();
        }

        protected string GetUplayManufacturer( Tuple<string, string> directoryAndUplayId )
        {
            if ( directoryAndUplayId != null )
            {
                string.IsNullOrEmpty( directoryAndUplayId.Item2 );
            }
            return null;
        }

        /// <summary>
        /// Registry-derived details for one GameUX game. GameUXInfoSearch launches AppExePath when
        /// it names an existing .exe and otherwise falls back to ConfigGdfBinaryPath.
        /// </summary>
        protected class GameUXInfo
        {
            public string AppExePath { get; set; }

            public string ConfigGdfBinaryPath { get; set; }

            public Guid EntryGuid { get; set; }

            public Guid GameGuid { get; set; }

            public string Manufacturer { get; set; }

            public string RegistryKey { get; set; }

            public string RegistryPathKeyName { get; set; }

            public string Title { get; set; }
        }
    }
}
