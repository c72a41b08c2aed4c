/*
 * Reports games found from GameUX registry data and decides for each which launcher it belongs to.
 * Scan first gathers the GameUX entries, Origin install directories, GOG Galaxy GUIDs and Uplay
 * install directories from the base class. For each entry it picks an existing executable and
 * classifies the game as Origin, GOG Galaxy, Uplay or plain GameUX. It then skips the game if
 * CanSkipGame says so, or passes it to AddFoundGame with the GAMEUX_INFO method. A failure on one
 * entry is logged with its title and does not stop the others.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority( ScanPriority.Normal )]
    public class GameScannerStrategyGameUXInfoSearch : GameScannerStrategyGameUXBase
    {
        public GameScannerStrategyGameUXInfoSearch( IGameScannerStrategyDependencies dependencies )
            : base( dependencies )
        {
        }

        public override void Scan( IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId )
        {
            this.LogMessage( "Starting GameUXInfo Search" );

            DateTime scanStart = DateTime.Now;

            // All four lookups are done once before the loop and reused for every entry.
            Dictionary<Guid, GameScannerStrategyGameUXBase.GameUXInfo> gameUXInfos = GetGameUXInfos(gameListAndSettingsManager, gameScanListData.SpecialGuidMappings, gameScanListData.EgidNameGuids);
            List<string> originGameDirectories = GetOriginGameDirectories();
            Dictionary<Guid, string> dictionary = GetGogGalaxyGuids();
            List<Tuple<string, string>> uplayGameDirectories = GetUplayGameDirectories();
            foreach ( var data in gameUXInfos.Values )
            {
                if ( this.GetStopScanFlag() )
                {
                    break;
                }

                try
                {
                    GameSignature init = new GameSignature
                    {
                        EntryGUID = data.EntryGuid,
                        GameGUID = data.GameGuid,
                        DisplayName = data.Title,
                        RegistryKey = data.RegistryKey,
                        RegistryPathKeyName = data.RegistryPathKeyName,
                        Manufacturer = data.Manufacturer
                    };

                    // The .EXE test is a case-insensitive substring check made through ToUpper,
                    // and the file must also exist.
                    if ( data.AppExePath.ToUpper().Contains( ".EXE" ) && File.Exists( data.AppExePath ) )
                    {
                        init.LaunchExe = data.AppExePath;
                    }
                    else if ( data.ConfigGdfBinaryPath.ToUpper().Contains( ".EXE" ) && File.Exists( data.ConfigGdfBinaryPath ) )
                    {
                        init.LaunchExe = data.ConfigGdfBinaryPath;
                    }
                    else
                    {
                        // Entries where neither path points to an existing file are skipped
                        // without a log message.
                        continue;
                    }

                    string dirName = Path.GetDirectoryName( init.LaunchExe );

                    // The checks run in order and the first match decides: Origin directory, then
                    // GOG GUID, then Uplay directory, else GameUX. Directory tests are plain
                    // string prefixes that ignore case, so C:\Games\Foo\Bin matches the Origin
                    // directory C:\Games\Foo.
                    if ( !string.IsNullOrEmpty( dirName ) && originGameDirectories.Any( ( str ) => dirName.StartsWith( str, StringComparison.CurrentCultureIgnoreCase ) ) )
                    {
                        init.SourceEx = GameSignature.GameSourceEx.ORIGIN;
                        // Origin and Uplay games get an entry GUID built from their source and
                        // display name, replacing the value from the registry.
                        init.EntryGUID = CreateEntryGuid( init.SourceEx, init.DisplayName );
                    }
                    else if ( dictionary.ContainsKey( init.GameGUID ) )
                    {
                        init.SourceEx = GameSignature.GameSourceEx.GOGGALAXY;
                        // GOG games build their entry GUID from the source and SourceExId instead
                        // of the display name.
                        init.EntryGUID = CreateEntryGuid( init.SourceEx, init.SourceExId );
                        if ( string.IsNullOrEmpty( init.Manufacturer ) )
                        {
                            init.Manufacturer = GetGogGalaxyManufacturer( dictionary[init.GameGUID] );
                        }
                    }
                    else if ( !string.IsNullOrEmpty( dirName ) && uplayGameDirectories.Any( ( o ) => dirName.StartsWith( o.Item1, StringComparison.CurrentCultureIgnoreCase ) ) )
                    {
                        init.SourceEx = GameSignature.GameSourceEx.UPLAY;
                        init.EntryGUID = CreateEntryGuid( init.SourceEx, init.DisplayName );
                        if ( string.IsNullOrEmpty( init.Manufacturer ) )
                        {
                            // The same prefix test is repeated to pick the first matching Uplay
                            // directory, whose pair is passed to the manufacturer lookup.
                            init.Manufacturer = GetUplayManufacturer( uplayGameDirectories.FirstOrDefault( ( o ) => dirName.StartsWith( o.Item1, StringComparison.CurrentCultureIgnoreCase ) ) );
                        }
                    }
                    else
                    {
                        // Plain GameUX games keep the entry GUID read from the registry.
                        init.SourceEx = GameSignature.GameSourceEx.GAMEUX;
                    }

                    if ( CanSkipGame( init, gameScanListData.UserGameList, gameScanListData.FoundGames ) )
                    {
                        continue;
                    }

                    init.OverlayEnabled = "1";
                    init.OverlayDefault = GameSignature.OverlayDefaultSetting.TRUE;
                    init.MachineID = gameListAndSettingsManager.MachineId;

                    AddFoundGame( gameListAndSettingsManager, gameScanListData, userId, init.LaunchExe, init, GameSignature.DetectMethod.GAMEUX_INFO );
                }
                catch ( Exception ex )
                {
                    // Logs and moves on, so one bad entry, for example one with a null path that
                    // makes ToUpper throw, does not end the scan.
                    LogMessage( "Error finding game using GameUXInfo (" + data.Title + "): " + ex.Message );
                }
            }

            // All four lookup collections are emptied and released after the loop, including after
            // a stop request.
            gameUXInfos?.Clear();
            gameUXInfos = null;

            originGameDirectories?.Clear();
            originGameDirectories = null;

            dictionary.Clear();
            dictionary = null;

            uplayGameDirectories.Clear();
            uplayGameDirectories = null;

            LogMessage( "Finished GameUXInfo Search" );

            DateTime scanEnd = DateTime.Now;
            this.LogMessage( $"Scan duration: It took {scanEnd.Subtract( scanStart ).TotalSeconds} seconds to do GameUXInfo Search" );
        }
    }
}
