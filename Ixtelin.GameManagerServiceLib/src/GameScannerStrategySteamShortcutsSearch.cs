using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;

// ReSharper disable once CheckNamespace
namespace Ixtelin.GameManagerServiceLib
{
    [GameScanStrategyPriority(ScanPriority.High)]
    public class GameScannerStrategySteamShortcutsSearch : GameScannerStrategySteamBase
    {
        public GameScannerStrategySteamShortcutsSearch(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        public override void Scan(IGameListAndSettingsManager gameListAndSettingsManager, IGameScanListData gameScanListData, ConcurrentQueue<Task<GameSignature>> iconExtractionTasks, string userId)
        {
            LogMessage("Starting SteamShortcuts Search");
            var scanStartTime = DateTime.Now;

            DetectSteamPath();

            // With no detected or existing SteamPath there are no shortcut files to read, so the
            // scan returns before logging its finish.
            if (string.IsNullOrEmpty(this.SteamPath) || !Dependencies.PathWrapper.DirectoryExists(this.SteamPath))
                return;

            var steamShortcuts = GetSteamShortcuts();
            // The base GetSteamShortcuts always returns a list, but the method is virtual and an
            // override could return null.
            if (steamShortcuts == null)
                return;

            // The master list is copied once and reused for every helper match in the loop.
            var gameSignatures = gameListAndSettingsManager.MasterGameListDictionary.Values.ToList();

            foreach (var steamShortcut in steamShortcuts)
            {
                if (GetStopScanFlag())
                    break;

                try
                {
                    GameSignature steamShortcutEntryGameSig = new GameSignature();
                    steamShortcutEntryGameSig.DisplayName = steamShortcut.Name;
                    steamShortcutEntryGameSig.SourceEx = GameSignature.GameSourceEx.STEAM_SHORTCUT;
                    steamShortcutEntryGameSig.LaunchExe = steamShortcut.ExePath;
                    var newEntryGuid = CreateEntryGuid(GameSignature.GameSourceEx.STEAM_SHORTCUT, steamShortcut.Name);
                    // GetOrAdd lets the first signature registered for an exe path own its id,
                    // whether it came from this scan or from another strategy sharing
                    // gameScanListData. A later shortcut with the same path receives that stored
                    // id instead of its new one.
                    var launchExeEntryGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe].GetOrAdd(steamShortcut.ExePath, newEntryGuid);
                    steamShortcutEntryGameSig.EntryGUID = launchExeEntryGuid;
                    if (launchExeEntryGuid == newEntryGuid) //if the key didnt exist and we get the same guid
                    {
                        //find in helper matches 
                        var steamShortcutTarget = Dependencies.GameSignatureHelper.FindLaunchHelperMatch(steamShortcutEntryGameSig, gameSignatures);
                        // On a match, both the signature and the LaunchExe mapping switch to the
                        // target's id, so later lookups of this exe path resolve to that game.
                        if (steamShortcutTarget != null)
                        {
                            steamShortcutEntryGameSig.EntryGUID = steamShortcutTarget.EntryGUID;
                            gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchExe][steamShortcut.ExePath] = steamShortcutEntryGameSig.EntryGUID;
                        }
                    }

                    if (CanSkipGame(steamShortcutEntryGameSig, gameScanListData.UserGameList, gameScanListData.FoundGames))
                        continue;

                    //just add the steam shortcut entry to the found list and let the system figure it out
                    AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, steamShortcut.ExePath, steamShortcutEntryGameSig, GameSignature.DetectMethod.STEAM_SHORTCUTS);
                }
                catch (Exception e)
                {
                    // The error is logged with the shortcut's exe path, and the loop moves on.
                    LogMessage($"Error finding game using SteamShortcutsSearch ({steamShortcut.ExePath}): {e.Message}");
                }
            }
            // The list is cleared and dropped once processed; GetSteamShortcuts builds a new one
            // on every call.
            steamShortcuts?.Clear();
            steamShortcuts = null;

            LogMessage("Finished SteamShortcuts Search");
            var scanStopTime = DateTime.Now;
            LogMessage($"Scan duration: It took {scanStopTime.Subtract(scanStartTime).TotalSeconds} seconds to do SteamShortcuts Search");
        }

        /// <summary>
        /// Returns an empty list rather than null when userdata cannot be searched. Files that fail
        /// to deserialize are left out, while entries from the other files are kept.
        /// </summary>
        protected virtual List<SteamShortcut> GetSteamShortcuts()
        {
            var steamShortcuts = new List<SteamShortcut>();
            try
            {
                var userData = Path.Combine(this.SteamPath, "userdata");
                // The search covers all subfolders, so shortcuts.vdf files at any depth below
                // userdata are read.
                foreach (var userDataPath in Dependencies.PathWrapper.GetFiles(userData, "shortcuts.vdf", SearchOption.AllDirectories))
                {
                    try
                    {
                        var steamShortcutsInPath = Dependencies.SteamDataDeserializers.SteamShortcutsDeserializer.Deserialize(userDataPath);
                        steamShortcuts.AddRange(steamShortcutsInPath);
                    }
                    catch (Exception e)
                    {
                        LogMessage($"Error getting Steam Shortcuts ({userDataPath}): {e.Message}");
                    }
                }
            }
            catch (Exception e)
            {
                // This outer catch handles failures of the file search itself, and shortcuts
                // gathered before the failure are still returned.
                LogMessage("Error getting Steam Shortcuts: " + e.Message);
            }
            return steamShortcuts;
        }
    }
}
