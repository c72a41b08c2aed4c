/*
 * Finds games installed through the Epic launcher and reports them as found games. The constructor
 * loads an executable blacklist once. Scan reads the launcher's installed-game list and its local
 * manifests, then indexes the master list's EPIC entries by launch URL. For each manifest that
 * passes the filters, it resolves a launch path, either from the matching master entry's default
 * executable paths or from .app folders in the install folder. It then copies or builds a
 * signature and passes it to AddFoundGame with the EPIC_LAUNCHER method.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority( ScanPriority.Normal )]
    public class GameScannerStrategyEpicLauncherInstalledList : GameScannerStrategyBase
    {
        /// <summary>
        /// Filled by ReadBlackList in the constructor and never null afterwards, because every path
        /// through ReadBlackList assigns a set.
        /// </summary>
        private HashSet<string> blackListedExes;

        public GameScannerStrategyEpicLauncherInstalledList( IGameScannerStrategyDependencies dependencies )
            : base( dependencies )
        {
            ReadBlackList();
        }

        public override void Scan( IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId )
        {
            LogMessage( "Starting EpicLauncherInstalledList Search" );

            DateTime scanStart = DateTime.Now;

            List<EpicInstalledGame> epicInstalledGames = this.Dependencies.EpicLauncherInstalledGamesReader.GetInstalledGames();
            List<EpicGameManifest> localInstalledEpicGames = this.Dependencies.EpicLauncherInstalledGamesReader.GetLocalInstalledEpicGames();
            // Only the installed-game list decides the early exit; when it is empty, the manifests
            // are not examined and no duration is logged.
            if ( !epicInstalledGames.Any() )
            {
                LogMessage( "Finished EpicLauncherInstalledList Search" );
                return;
            }

            // Maps each launch URL to its master-list signature, ignoring case. When two EPIC
            // entries share a URL, the one enumerated later wins, and entries without a URL are
            // left out.
            Dictionary<string, GameSignature> epicGamesToGameSignature = new Dictionary<string, GameSignature>( StringComparer.CurrentCultureIgnoreCase );
            foreach ( GameSignature gameSignature in gameListAndSettingsManager.MasterGameListDictionary.Values.Where( m => m.SourceEx == GameSignature.GameSourceEx.EPIC ) )
            {
                if ( !string.IsNullOrEmpty( gameSignature.LaunchUrl ) )
                {
                    epicGamesToGameSignature[gameSignature.LaunchUrl] = gameSignature;
                }
            }

            char[] dirSlash = new[] { '\\' };
            foreach ( EpicGameManifest epicGameManifest in localInstalledEpicGames )
            {
                if ( this.GetStopScanFlag() )
                {
                    break;
                }

                if ( epicGameManifest.AppName.StartsWith( "UE_" ) )
                {
                    continue;
                }

                // Skips manifests tagged plugins or plugins/engine; a null category list passes
                // through, because the null-conditional result is then not true.
                if ( epicGameManifest.AppCategories?.Any( a => a == "plugins" || a == "plugins/engine" ) == true )
                {
                    continue;
                }

                // Keeps only the main app: any manifest whose app name differs from
                // MainGameAppName is skipped.
                if ( epicGameManifest.AppName != epicGameManifest.MainGameAppName )
                {
                    continue;
                }

                if ( string.IsNullOrEmpty( epicGameManifest.InstallLocation ) )
                {
                    continue;
                }

                // The install folder must exist on disk, since both lookups below read files or
                // directories under it.
                if ( !Directory.Exists( epicGameManifest.InstallLocation ) )
                {
                    continue;
                }

                string launchExe = null;
                string launchUrl = epicGameManifest.GetLaunchUrl();
                // A manifest without a launch URL is dropped entirely, and nothing is added for
                // it.
                if ( !string.IsNullOrEmpty( launchUrl ) )
                {
                    GameSignature gameSignature;
                    if ( epicGamesToGameSignature.TryGetValue( launchUrl, out gameSignature ) )
                    {
                        string manifestExeName = Path.GetFileName( epicGameManifest.InstallLocation );
                        string defaultExeName = gameSignature.DefaultFolderExe.Split( dirSlash, StringSplitOptions.RemoveEmptyEntries ).FirstOrDefault();
                        // Compares the install folder's last name with the first segment of the
                        // default path, case-sensitively. Example: InstallLocation C:\Games\Foo
                        // and DefaultFolderExe \Foo\Bin\Foo.exe both give Foo, so the search
                        // continues under C:\Games. An install location ending in a backslash
                        // gives an empty name and no launch path.
                        if ( !string.IsNullOrEmpty( manifestExeName ) && !string.IsNullOrEmpty( defaultExeName ) && manifestExeName.Equals( defaultExeName ) )
                        {
                            // The trailing backslash is trimmed so that GetDirectoryName moves up
                            // one level instead of returning the folder itself.
                            string folderPath = Path.GetDirectoryName( epicGameManifest.InstallLocation.TrimEnd( dirSlash ) );

                            //Split to check multple variables at the defaultExePath, this needs to be done to ensure that we can handle multiple folderPaths
                            List<string> components = Dependencies.GameSignatureHelper.GetComponents( gameSignature.DefaultFolderExe ).ToList();
                            // Components of the 32-bit default path, if any, are appended after
                            // the main ones, so the main path's candidates are tried first.
                            if ( !String.IsNullOrEmpty( gameSignature.DefaultFolderExe32 ) )
                            {
                                var splitExePath = Dependencies.GameSignatureHelper.GetComponents( gameSignature.DefaultFolderExe32 );
                                if ( splitExePath.Length > 0 )
                                {
                                    components.AddRange( splitExePath );
                                }
                            }

                            foreach ( string prefix in components )
                            {
                                // Backslashes are trimmed because Path.Combine discards folderPath
                                // when the second part starts with one. The first candidate that
                                // exists as a file wins; if none does, launchExe stays null.
                                string candidateExePath = Path.Combine( folderPath, prefix.Trim( dirSlash ) );
                                if ( Dependencies.PathWrapper.FileExists( candidateExePath ) )
                                {
                                    launchExe = candidateExePath;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        string exeName = Path.GetFileName( epicGameManifest.InstallLocation );
                        List<string> applicationFiles = Directory.EnumerateDirectories( epicGameManifest.InstallLocation, "*.app", SearchOption.TopDirectoryOnly ).ToList();

                        //lets pick the first top directory ".app" path found
                        if ( applicationFiles.Count == 1 )
                        {
                            launchExe = applicationFiles[0];
                        }
                        else
                        {
                            //look for other ".app" path
                            string[] allFiles = Directory.GetDirectories( epicGameManifest.InstallLocation, "*.app", SearchOption.AllDirectories );
                            // With zero or several top-level .app folders, the recursive search
                            // runs and its first result is taken, in whatever order the file
                            // system returns them. If none exist, launchExe stays null.
                            if ( allFiles != null && allFiles.Length > 0 && !string.IsNullOrEmpty( allFiles[0] ) )
                            {
                                launchExe = allFiles[0];
                            }
                        }
                    }

                    GameSignature init = new GameSignature();
                    // gameSignature is null here when the URL had no master entry, because
                    // TryGetValue sets its out value to null on a miss.
                    if ( gameSignature != null )
                    {
                        // A known game is skip-tested using the master signature itself, and only
                        // then does init take its settings through CopyGameSignatureSettings.
                        if ( CanSkipGame( gameSignature, gameScanListData.UserGameList, gameScanListData.FoundGames ) )
                        {
                            continue;
                        }
                        init.CopyGameSignatureSettings( gameSignature );
                    }
                    else
                    {
                        string exeName = Path.GetFileName( epicGameManifest.InstallLocation );
                        // A new game's entry GUID is built from the EPIC source and the product
                        // ID. If the master list already holds that GUID under another source, the
                        // GUID is rebuilt using that entry's source.
                        Guid entryGuid = CreateEntryGuid( GameSignature.GameSourceEx.EPIC, epicGameManifest.ProductId );

                        GameSignature existingMglSignature;
                        if ( gameListAndSettingsManager.MasterGameListDictionary.TryGetValue( entryGuid, out existingMglSignature ) && existingMglSignature.SourceEx != GameSignature.GameSourceEx.EPIC )
                        {
                            entryGuid = CreateEntryGuid( existingMglSignature.SourceEx, epicGameManifest.ProductId );
                        }

                        init.EntryGUID = entryGuid;

                        if ( CanSkipGame( init, gameScanListData.UserGameList, gameScanListData.FoundGames ) )
                        {
                            continue;
                        }

                        init.SourceEx = GameSignature.GameSourceEx.EPIC;
                        init.DisplayName = epicGameManifest.DisplayName;
                        init.LaunchUrl = launchUrl;
                        init.OverlayEnabled = "1";
                        init.PlatForm = GameSignature.GamePlatform.WINDOWS;
                        init.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                        init.MachineID = gameListAndSettingsManager.MachineId;
                    }

                    // launchExe may still be null here when no candidate file or .app folder was
                    // found; init is added regardless.
                    AddFoundGame( gameListAndSettingsManager, gameScanListData, userId, launchExe, init, GameSignature.DetectMethod.EPIC_LAUNCHER );
                }
            }

            epicInstalledGames?.Clear();
            epicInstalledGames = null;

            LogMessage( "Finished EpicLauncherInstalledList Search" );

            DateTime scanEnd = DateTime.Now;
            LogMessage( $"Scan duration: It took {scanEnd.Subtract( scanStart ).TotalSeconds} seconds to do EpicLauncherInstalledList Search" );
        }

        private void ReadBlackList()
        {
            try
            {
                // The blacklist is read from blacklist.xml in the executing assembly's resources
                // folder and deserialized as a set of strings.
                string blackListLocation = Path.Combine( GMSUtil.GetExecutingAssemblyResources(), "blacklist.xml" );                
                HashSet<string> blackListed = Dependencies.Serializers.XmlSerializer.DeserializePath<HashSet<string>>( blackListLocation, false );

                if ( blackListed != null )
                {
                    // Copied into a set that ignores case under the current culture, so lookups
                    // match names in any letter case.
                    this.blackListedExes = new HashSet<string>( blackListed, StringComparer.CurrentCultureIgnoreCase );
                }
                else
                {
                    this.blackListedExes = new HashSet<string>();
                }                   
            }
            catch(Exception ex)
            {
                // Any exception leaves an empty set without logging it, so constructing the
                // strategy does not fail here.
                this.blackListedExes = new HashSet<string>();
            }
        }
    }
}
