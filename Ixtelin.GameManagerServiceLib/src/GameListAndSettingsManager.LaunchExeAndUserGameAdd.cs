/*
 * Changes the launch executable stored for a game, refreshes one game's launch path after a
 * patcher has run, and adds a game to a user's list. UpdateGameSignatureLaunchExe edits the
 * matching entry in the local list first and falls back to the user list. In both lists it
 * refreshes default and launch-helper fields from MasterGameListDictionary, saves the list,
 * reloads the settings cache and syncs INFO_LaunchExe. AddGameToUserGameList holds the local, user
 * and master storage locks while it rejects duplicates, matches the game against the master list,
 * settles its EntryGUID and settings, and writes the encrypted user list. It raises the
 * list-updated notification only after all locks are released. While gameScannerState reports a
 * scan in progress, the edit and add calls refuse to change anything, and the patcher refresh
 * skips its update.
 */
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using static Ixtelin.GameScannerCommon.GameSignature;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        #region IGameListAndSettingsManager Interface

        /// <summary>
        /// Returns GS_SCAN_IN_PROGRESS while scanning, GS_SUCCESS when the path is unchanged, and
        /// GS_BAD_INFO for a relative path. Otherwise it returns the result of saving whichever
        /// list held the game, or GS_GAME_NOT_FOUND. exePath must not be null, because Equals is
        /// called on it directly.
        /// </summary>
        public GameScannerErrorCode UpdateGameSignatureLaunchExe(GameSignature gameSignature, string exePath, string userId)
        {
            // don't allow editing if scan in progress
            if (gameScannerState != null && gameScannerState.IsScanning == true)
            {
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            // The comparison ignores case, so "D:\Games\x.exe" against a stored "d:\games\X.EXE"
            // returns success at once. This check runs before the rooted-path check, so an
            // unchanged relative path also returns GS_SUCCESS.
            if (exePath.Equals(gameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
            {
                // launch exe has not changed
                return GameScannerErrorCode.GS_SUCCESS;
            }

            // A bare name such as "game.exe" has no root and is rejected before either list is
            // touched.
            if (!Path.IsPathRooted(exePath))
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            GameScannerErrorCode updateStatus;

            // first lookup existing LGL game signature
            GameSignature lglGameSignature = this.GetLocalGameList(userId).FirstOrDefault(gs => gs.EntryGUID == gameSignature.EntryGUID);

            // The signature returned by GetLocalGameList is edited in place and then persisted
            // through SaveLocalGameList below.
            if (lglGameSignature != null)
            {
                // cache current launch exe
                string currentLaunchExe = lglGameSignature.LaunchExe;

                // update GameSignature
                lglGameSignature.LaunchExe = exePath;

                GameSignature mglGameSignature;
                // When the master list knows this GUID, the default folders, default exes and
                // launch helper are reset from the master entry before FixLaunchHelpers,
                // ExtractDefaultFolderExe and CorrectExe run. The change test below compares the
                // LaunchExe left by these helpers with the value cached before the edit, not with
                // exePath.
                if (MasterGameListDictionary.TryGetValue(lglGameSignature.EntryGUID, out mglGameSignature))
                {
                    lglGameSignature.DefaultExe = mglGameSignature.DefaultExe;
                    lglGameSignature.DefaultExe32 = mglGameSignature.DefaultExe32;
                    lglGameSignature.DefaultExe64 = mglGameSignature.DefaultExe64;
                    lglGameSignature.DefaultFolder = mglGameSignature.DefaultFolder;
                    lglGameSignature.DefaultFolder32 = mglGameSignature.DefaultFolder32;
                    lglGameSignature.DefaultFolderExe = mglGameSignature.DefaultFolderExe;
                    lglGameSignature.DefaultFolderExe32 = mglGameSignature.DefaultFolderExe32;
                    lglGameSignature.LaunchHelper = mglGameSignature.LaunchHelper;
                    lglGameSignature.LaunchHelperExcludables = mglGameSignature.LaunchHelperExcludables;
                    gameSignatureHelper.FixLaunchHelpers(lglGameSignature);
                    gameSignatureHelper.ExtractDefaultFolderExe(lglGameSignature, lglGameSignature.LaunchExe);
                    gameSignatureHelper.CorrectExe(lglGameSignature);
                }
                else
                {
                    // Without a master entry, only the default folder and exe data are derived
                    // from the new path.
                    gameSignatureHelper.ExtractDefaultFolderExe(lglGameSignature, exePath);
                }

                // save updated LGL if changed and notify update
                if (!lglGameSignature.LaunchExe.Equals(currentLaunchExe, StringComparison.CurrentCultureIgnoreCase))
                {
                    // The order is notify, save, reload the settings cache, then look up the
                    // settings that match a GameInfo built from the updated signature. The save
                    // result becomes updateStatus and decides whether the user list is tried next.
                    NotifyLocalGameSignatureUpdated(lglGameSignature, "LaunchExe");

                    updateStatus = SaveLocalGameList(userId);

                    LoadGameSettingsCache(userId);

                    GameInfo info = new GameInfo(lglGameSignature);
                    GameSettings gameSettings = GetGameSettingsFromCache(info, userId);

                    // check if the current launch exe matches new exe specified. If not then update it.
                    if (gameSettings != null)
                    {
                        // INFO_LaunchExe is compared ignoring case, so the settings cache is
                        // written only when the stored value really differs.
                        if (!gameSettings.INFO_LaunchExe.Equals(lglGameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // update new launch exe
                            gameSettings.INFO_LaunchExe = lglGameSignature.LaunchExe;
                            // save game settings cache
                            SaveGameSettingsCache(userId);
                        }
                    }
                }
                else
                {
                    // launch exe has not changed, so nothing to do
                    updateStatus = GameScannerErrorCode.GS_SUCCESS;
                }
            }
            else
            {
                updateStatus = GameScannerErrorCode.GS_GAME_NOT_FOUND;
            }

            // The user list is searched whenever the local step did not end in GS_SUCCESS. That
            // covers a game that is absent locally and also a local save that returned another
            // code.
            if (updateStatus != GameScannerErrorCode.GS_SUCCESS)
            {
                // then lookup existing UGL game signature
                GameSignature uglGameSignature = this.GetUserGameList(userId, false)
                                                 .FirstOrDefault(gs => gs.EntryGUID == gameSignature.EntryGUID);

                // This branch mirrors the local branch step for step. It differs only in using
                // NotifyUserGameSignatureUpdated and SaveUserGameList.
                if (uglGameSignature != null)
                {
                    // cache current launch exe
                    string currentLaunchExe = uglGameSignature.LaunchExe;

                    // update GameSignature
                    uglGameSignature.LaunchExe = exePath;

                    GameSignature mglGameSignature;
                    if (MasterGameListDictionary.TryGetValue(uglGameSignature.EntryGUID, out mglGameSignature))
                    {
                        uglGameSignature.DefaultExe = mglGameSignature.DefaultExe;
                        uglGameSignature.DefaultExe32 = mglGameSignature.DefaultExe32;
                        uglGameSignature.DefaultExe64 = mglGameSignature.DefaultExe64;
                        uglGameSignature.DefaultFolder = mglGameSignature.DefaultFolder;
                        uglGameSignature.DefaultFolder32 = mglGameSignature.DefaultFolder32;
                        uglGameSignature.DefaultFolderExe = mglGameSignature.DefaultFolderExe;
                        uglGameSignature.DefaultFolderExe32 = mglGameSignature.DefaultFolderExe32;
                        uglGameSignature.LaunchHelper = mglGameSignature.LaunchHelper;
                        uglGameSignature.LaunchHelperExcludables = mglGameSignature.LaunchHelperExcludables;
                        gameSignatureHelper.FixLaunchHelpers(uglGameSignature);
                        gameSignatureHelper.ExtractDefaultFolderExe(uglGameSignature, uglGameSignature.LaunchExe);
                        gameSignatureHelper.CorrectExe(uglGameSignature);
                    }
                    else
                    {
                        gameSignatureHelper.ExtractDefaultFolderExe(uglGameSignature, exePath);
                    }

                    // save updated UGL if changed and notify update
                    if (!uglGameSignature.LaunchExe.Equals(currentLaunchExe, StringComparison.CurrentCultureIgnoreCase))
                    {
                        NotifyUserGameSignatureUpdated(uglGameSignature, "LaunchExe");

                        updateStatus = SaveUserGameList(userId);

                        LoadGameSettingsCache(userId);

                        GameInfo info = new GameInfo(uglGameSignature);
                        GameSettings gameSettings = this.GetGameSettingsFromCache(info, userId);

                        // check if the current launch exe matches new exe specified. If not then update it.
                        if (gameSettings != null)
                        {
                            if (!gameSettings.INFO_LaunchExe.Equals(uglGameSignature.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // update new launch exe
                                gameSettings.INFO_LaunchExe = uglGameSignature.LaunchExe;
                                // save game settings cache
                                SaveGameSettingsCache(userId);
                            }
                        }
                    }
                    else
                    {
                        // launch exe has not changed, so nothing to do
                        updateStatus = GameScannerErrorCode.GS_SUCCESS;
                    }
                }
                else
                {
                    updateStatus = GameScannerErrorCode.GS_GAME_NOT_FOUND;
                }
            }

            // If the local step succeeded, the user list is never consulted, and the local result
            // is returned.
            return updateStatus;
        }

        /// <summary>
        /// Finds the signature whose EntryGUID equals leagueOfLegendsEntryGuid, with both lists
        /// fetched for a null user id. It locates the newest matching executable near that
        /// signature's first existing launch helper, and saves the list that held the signature
        /// when the path changed. Nothing is changed during a scan, and any exception in the update
        /// is swallowed.
        /// </summary>
        public void UpdateLeagueOfLegendsPath()
        {
            LogMessage("Updating League of Legends path after the patcher has finished");

            List<GameSignature> localGameSignatures = this.GetLocalGameList(null);
            List<GameSignature> userGameSignatures = this.GetUserGameList(null, true);

            // try get from LGL first
            GameSignature localLeagueOfLegends = null;
            if (localGameSignatures != null)
            {
                localLeagueOfLegends = localGameSignatures.FirstOrDefault(g => g.EntryGUID == leagueOfLegendsEntryGuid);
            }

            // otherwise try get from UGL
            GameSignature userLeagueOfLegends = null;
            if (userGameSignatures != null)
            {
                userLeagueOfLegends = userGameSignatures.FirstOrDefault(g => g.EntryGUID == leagueOfLegendsEntryGuid);
            }

            // If both lists contain the game, the local entry wins, and only that list is saved
            // below.
            GameSignature leagueOfLegendsGameSignature = localLeagueOfLegends ?? userLeagueOfLegends;

            if (leagueOfLegendsGameSignature != null)
            {
                LogMessage("League of Legends GameSignature found");

                if (!gameScannerState.IsScanning)
                {
                    try
                    {
                        string newLaunchExe = null;

                        // deduce patcher path from Launch Helper
                        var launchHelpers = gameSignatureHelper.GetComponents(leagueOfLegendsGameSignature.LaunchHelper);
                        // GetComponents turns the LaunchHelper value into candidate paths.
                        // GetFirstDefaultExePath then picks the first one that exists on disk.
                        if (launchHelpers != null && launchHelpers.Length > 0)
                        {
                            var firstLaunchHelper = GetFirstDefaultExePath(launchHelpers);
                            if (!string.IsNullOrEmpty(firstLaunchHelper))
                            {
                                var firstLaunchHelperDir = Path.GetDirectoryName(firstLaunchHelper);
                                if (!string.IsNullOrEmpty(firstLaunchHelperDir))
                                {
                                    // With a helper at "C:\X\launcher.exe", the fixed releases
                                    // subfolder under "C:\X" is searched recursively for the fixed
                                    // executable name. If two release folders each hold a copy,
                                    // the copy with the later UTC creation time is chosen. A
                                    // missing folder makes EnumerateFiles throw, and the empty
                                    // catch below turns that into no change.
                                    newLaunchExe = Directory.EnumerateFiles(Path.Combine(firstLaunchHelperDir, "RADS\\solutions\\lol_game_client_sln\\releases"), "League of Legends.exe", SearchOption.AllDirectories)
                                                            .OrderByDescending(File.GetCreationTimeUtc)
                                                            .FirstOrDefault();
                                }
                            }
                        }

                        // The update happens only when a file was found and its path differs,
                        // ignoring case, from the stored LaunchExe.
                        if (!string.IsNullOrEmpty(newLaunchExe) && !leagueOfLegendsGameSignature.LaunchExe.Equals(newLaunchExe, StringComparison.CurrentCultureIgnoreCase))
                        {
                            LogMessageFormat("New League of Legends path found: {0}", newLaunchExe);

                            leagueOfLegendsGameSignature.LaunchExe = newLaunchExe;

                            gameSignatureHelper.ExtractDefaultFolderExe(leagueOfLegendsGameSignature, newLaunchExe);

                            // Only the list that supplied the signature is notified and saved. A
                            // null user id is passed, matching the lookups above.
                            if (localLeagueOfLegends != null)
                            {
                                LogMessage("Updating League of Legends path in LGL");
                                NotifyLocalGameSignatureUpdated(leagueOfLegendsGameSignature, "LaunchExe");

                                SaveLocalGameList(null);
                            }
                            else
                            {
                                LogMessage("Updating League of Legends path in UGL");
                                NotifyUserGameSignatureUpdated(leagueOfLegendsGameSignature, "LaunchExe");

                                SaveUserGameList(null);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        #endregion IGameListAndSettingsManager Interface
        #region GameScannerEvents

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe on another thread between the
        /// null check and the call cannot leave it null.
        /// </summary>
        protected virtual void NotifyGameFound(GameSignature gameSignature)
        {
            var handler = this.GameFoundEvent;

            if (handler != null)
            {
                GameSignatureEventArgs args = new GameSignatureEventArgs(gameSignature);

                handler(this, args);
            }
        }

        #endregion // GameScannerEvents
        #region Utils

        /// <summary>
        /// Each entry is expanded with GetPathInUserProfile, and the first expanded path that
        /// exists is returned. The result is null for a null or empty array or when no file exists.
        /// </summary>
        private static string GetFirstDefaultExePath(string[] paths)
        {
            if (paths != null && paths.Length > 0)
            {
                foreach (var item in paths)
                {
                    string path = GetPathInUserProfile(item);
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Adds signature to the user's list and persists it. The return code reports success, a
        /// duplicate in the local or user list, bad input, a scan in progress, or failure. Internal
        /// games and manually added ".url" entries are routed to other methods first. The signature
        /// object itself is modified: its GUID, names, defaults, version and icon path can all be
        /// rewritten before it is stored.
        /// </summary>
        private GameScannerErrorCode AddGameToUserGameList(GameSignature signature, string userId, GameSignature.DetectMethod detectMethod, GameSignature mglSignature = null)
        {
            LogMessage("GS_AddGame2UserGameList: LaunchExe: " + (string.IsNullOrEmpty(signature.LaunchExe) ? "Empty" : signature.LaunchExe));

            // No locks are taken yet, so this early return needs no cleanup.
            if (this.gameScannerState != null && this.gameScannerState.IsScanning == true)
            {
                LogMessage("GS_AddGame2UserGameList: GS_SCAN_IN_PROGRESS");
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            // A GUID already in internalGameSignatures goes to the extended list instead, and that
            // path always reports success.
            if (this.internalGameSignatures.ContainsKey(signature.EntryGUID))
            {
                AddInternalGameToExtendedGameList(signature, userId);
                return GameScannerErrorCode.GS_SUCCESS;
            }

            // The suffix test is case-insensitive and does not require a dot, so "shortcut.URL"
            // matches. Success and both duplicate codes are final. Any other result falls through
            // to the normal executable path.
            if (detectMethod == DetectMethod.MANUAL
                && !string.IsNullOrEmpty(signature.LaunchExe)
                && signature.LaunchExe.EndsWith("url", StringComparison.CurrentCultureIgnoreCase))
            {
                GameScannerErrorCode gameScannerErrorCode = AddUrlToUserGameList(signature.LaunchExe, userId);

                // Success, add to UGL
                if (gameScannerErrorCode == GameScannerErrorCode.GS_SUCCESS)
                {
                    return gameScannerErrorCode;
                }

                // Item already exists in LGL
                if (gameScannerErrorCode == GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND)
                {
                    return gameScannerErrorCode;
                }

                // Item already exists in UGL
                if (gameScannerErrorCode == GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND)
                {
                    return gameScannerErrorCode;
                }

                // Failed to validate url then try the other url adding method
            }

            // List dictionaries are keyed by the lowercased safe user id, so ids differing only in
            // case share one list.
            string safeUserId = GetSafeUserId(userId);
            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_SUCCESS;
            List<GameSignature> userGameList = null;
            bool userGameListUpdated = false;

            try
            {
                // The locks are taken in the order local read, user write, master read. Every
                // early return inside this try relies on the finally block below to release
                // whichever locks are still held.
                this.storageLockLgl.EnterReadLock();
                this.storageLockUgl.EnterWriteLock();
                this.storageLockMgl.EnterReadLock();

                if (string.IsNullOrEmpty(signature.LaunchExe))
                {
                    LogMessage("GS_AddGame2UserGameList: GS_BAD_INFO");
                    return GameScannerErrorCode.GS_BAD_INFO;
                }

                List<GameSignature> localGameList;
                // A user with no local list is treated as having an empty one, so the duplicate
                // checks simply find nothing.
                this.localGameLists.TryGetValue(safeUserId.ToLower(), out localGameList);
                if (localGameList == null)
                {
                    localGameList = new List<GameSignature>();
                }

                string exeFilename;
                // GetFileName can throw on malformed paths. An empty result turns off every
                // file-name-based duplicate check and match below.
                try
                {
                    exeFilename = Path.GetFileName(signature.LaunchExe);
                }
                catch (Exception ex)
                {
                    exeFilename = string.Empty;
                    LogMessage(string.Format("GS_AddGame2UserGameList: Failed to get FileName ({0}) - {1}", signature.LaunchExe, ex.Message));
                }

                // With a master signature supplied, duplicates are found by GUID. Otherwise they
                // are found by exact, case-sensitive file name: "C:\A\game.exe" and
                // "D:\B\game.exe" clash, but "Game.exe" and "game.exe" do not.
                if (mglSignature != null)
                {
                    if (localGameList.Any(s => s.EntryGUID.Equals(mglSignature.EntryGUID)))
                    {
                        LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                        return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                    }
                }
                else if (!string.IsNullOrEmpty(exeFilename))
                {
                    if (localGameList.Any(lgl => lgl.LaunchExe != null
                                              && !string.IsNullOrEmpty(lgl.LaunchExe)
                                              && Path.GetFileName(lgl.LaunchExe).Equals(exeFilename)))
                    {
                        LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                        return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                    }
                }

                // The local read lock is released once the local checks are done. The
                // IsReadLockHeld guard in finally prevents a second exit.
                this.storageLockLgl.ExitReadLock();

                bool userGameListCreated = false;
                // A missing key and a null stored value both yield a fresh list. That list is
                // marked for insertion into UserGameList after the game is appended.
                if (!UserGameList.TryGetValue(safeUserId.ToLower(), out userGameList))
                {
                    userGameListCreated = true;
                    userGameList = new List<GameSignature>();
                }

                if (userGameList == null)
                {
                    userGameListCreated = true;
                    userGameList = new List<GameSignature>();
                }

                // A GUID duplicate in the user list reports GS_LOCAL_LIST_ITEM_FOUND, while a
                // file-name duplicate reports GS_USER_LIST_ITEM_FOUND.
                if (mglSignature != null)
                {
                    if (userGameList.Any(s => s.EntryGUID.Equals(mglSignature.EntryGUID)))
                    {
                        LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                        return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                    }
                }
                else if (!string.IsNullOrEmpty(exeFilename))
                {
                    if (userGameList.Any(mi => mi.LaunchExe != null
                                            && !string.IsNullOrEmpty(mi.LaunchExe)
                                            && Path.GetFileName(mi.LaunchExe).Equals(exeFilename)))
                    {
                        LogMessage("GS_AddGame2UserGameList: GS_USER_LIST_ITEM_FOUND");
                        return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
                    }
                }

                GameSignature matchingSignature = null;

                // Without a supplied master signature, a match is tried in order: UWP GameInfo
                // ignoring case, DisplayName ignoring case, the same GUID with a non-empty
                // DisplayName, FindLaunchHelperMatch, and finally an exact exe file name. The
                // first hit stops the search.
                if (mglSignature == null)
                {
                    if (signature.SourceEx == GameSourceEx.UWP && !string.IsNullOrEmpty(signature.GameInfo))
                    {
                        matchingSignature = this.MasterGameListDictionary.Values.FirstOrDefault(gs => gs.SourceEx == GameSourceEx.UWP && !string.IsNullOrEmpty(gs.GameInfo) && gs.GameInfo.ToLower().Equals(signature.GameInfo.ToLower()));
                    }

                    if (matchingSignature == null)
                    {
                        matchingSignature = this.MasterGameListDictionary.Values.FirstOrDefault(gs => gs.DisplayName.ToLower().Equals(signature.DisplayName.ToLower()));
                    }

                    if (matchingSignature == null)
                    {
                        matchingSignature = this.MasterGameListDictionary.Values.FirstOrDefault(gs => gs.EntryGUID == signature.EntryGUID && !string.IsNullOrEmpty(gs.DisplayName));
                    }

                    if (!string.IsNullOrEmpty(exeFilename) && matchingSignature == null)
                    {
                        try
                        {
                            // An error from the launch-helper search is logged and treated as no
                            // match, so the file-name step still runs.
                            this.storageLockMgl.EnterReadLock();
                            matchingSignature = this.gameSignatureHelper.FindLaunchHelperMatch(signature, this.MasterGameListDictionary.Values.ToList());
                        }
                        catch (Exception ex)
                        {
                            this.logger?.Error("Error finding Launch Helper match: " + ex.Message, ex);
                            matchingSignature = null;
                        }
                        finally
                        {
                            if (this.storageLockMgl.IsReadLockHeld)
                            {
                                this.storageLockMgl.ExitReadLock();
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(exeFilename) && matchingSignature == null)
                    {
                        matchingSignature = this.MasterGameListDictionary.Values.FirstOrDefault(mi => mi.LaunchExe != null
                                                                                                && !string.IsNullOrEmpty(mi.LaunchExe)
                                                                                                && Path.GetFileName(mi.LaunchExe).Equals(exeFilename));
                    }
                }
                else
                {
                    matchingSignature = mglSignature;
                }

                // A matched game takes the master's settings and launch-helper fields.
                // FixLaunchHelpers then runs on the result.
                if (matchingSignature != null)
                {
                    LogMessage("GS_AddGame2UserGameList: Matched signature found in master list, assign render option");
                    signature.CopyGameSignatureSettings(matchingSignature);

                    signature.LaunchHelper = matchingSignature.LaunchHelper;
                    signature.LaunchHelperExcludables = matchingSignature.LaunchHelperExcludables;
                    this.gameSignatureHelper.FixLaunchHelpers(signature);
                }
                else
                {
                    // With no match yet, the master list is searched once more by exact exe file
                    // name. A hit copies the settings and both default-folder exe fields.
                    string exeFilename32;
                    try
                    {
                        exeFilename32 = Path.GetFileName(signature.LaunchExe);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(string.Format("GS_AddGame2UserGameList: Failed to get exeFilename ({0}) - {1}", signature.LaunchExe, ex.Message));
                        exeFilename32 = string.Empty;
                    }

                    matchingSignature = this.MasterGameListDictionary.Values.FirstOrDefault(mi => mi.LaunchExe != null
                                                                                            && !string.IsNullOrEmpty(mi.LaunchExe)
                                                                                            && Path.GetFileName(mi.LaunchExe).Equals(exeFilename32));
                    if (matchingSignature != null)
                    {
                        signature.CopyGameSignatureSettings(matchingSignature);
                        signature.DefaultFolderExe = matchingSignature.DefaultFolderExe;
                        signature.DefaultFolderExe32 = matchingSignature.DefaultFolderExe32;
                    }
                }

                // An unidentified game gets overlay defaults switched on, and a DisplayName taken
                // from the file name when it has none ("C:\G\MyGame.exe" gives "MyGame"). Its
                // source is updated, and it receives a new GUID built from SourceExId for STEAM
                // and EPIC or from DisplayName for other sources.
                if (matchingSignature == null)
                {
                    signature.OverlayDefault = OverlayDefaultSetting.TRUE;
                    signature.OverlayEnabled = "1";

                    if (string.IsNullOrEmpty(signature.DisplayName))
                    {
                        signature.DisplayName = Path.GetFileNameWithoutExtension(signature.LaunchExe);
                    }

                    // update game source and source exe id
                    this.manuallyAddedSourceManager.UpdateGameSource(signature);

                    // create new guids for unidentified games
                    if (signature.SourceEx == GameSourceEx.STEAM || signature.SourceEx == GameSourceEx.EPIC)
                    {
                        signature.EntryGUID = CreateEntryGuid(signature.SourceEx, signature.SourceExId);
                    }
                    else
                    {
                        signature.EntryGUID = CreateEntryGuid(signature.SourceEx, signature.DisplayName);
                    }
                }

                signature.MachineID = this.machineId;
                signature.DetectingMethod = detectMethod;
                signature.LastInteractTime = DateTime.Now;

                // ExtractIconDisplayPath has to run before the settings are built, because
                // ExtractBackgroundColor below reads the DisplayIconPath it produces.
                var iconFolder = this.GetIconFolder(safeUserId);
                this.iconExtractorFacade.ExtractIconDisplayPath(signature, iconFolder);

                // Default-folder exe fields come from the match before FixLaunchExe runs.
                // ExtractDefaultFolderExe then derives them from LaunchExe for every signature.
                if (matchingSignature != null)
                {
                    signature.DefaultFolderExe = matchingSignature.DefaultFolderExe;
                    signature.DefaultFolderExe32 = matchingSignature.DefaultFolderExe32;
                    this.gameSignatureHelper.FixLaunchExe(signature);
                }

                this.gameSignatureHelper.ExtractDefaultFolderExe(signature, signature.LaunchExe);
                GameInfo gmInfo = new GameInfo(signature);
                // Existing settings for this game supply its EntryGUID, so the signature takes the
                // id those settings already use. Otherwise new settings covering every attribute
                // are created and saved.
                GameSettings gameSettings = GetGameSettings(gmInfo, safeUserId);
                if (gameSettings != null)
                {
                    signature.EntryGUID = gameSettings.INFO_EntryGUID;
                }
                else
                {
                    GameAttribute gaMask = GameAttribute.ALL;

                    GameSettings gms = new GameSettings(signature);
                    if (matchingSignature != null)
                    {
                        // Overlay starts on only when the master entry has OverlayEnabled "1" and
                        // OverlayDefault TRUE. Unmatched games start with overlay and hardware
                        // boost off, even though their signature was given overlay defaults above.
                        gms.ATT_IsOverlayON = matchingSignature.OverlayEnabled == "1" && matchingSignature.OverlayDefault == OverlayDefaultSetting.TRUE;
                    }
                    else
                    {
                        gms.ATT_IsHWBoostON = false;
                        gms.ATT_IsOverlayON = false;
                    }

                    gms.ATT_GameColor = ExtractBackgroundColor(signature.DisplayIconPath);

                    // Per-app overlay choices are copied from the first existing settings entry
                    // whose ATT_PerAppIsOverlayON is set.
                    List<GameSettings> gameSettingsList = GetGameSettings(gmInfo, safeUserId, _ignoreOverlay => _ignoreOverlay.ATT_PerAppIsOverlayON != null);
                    if (gameSettingsList != null && gameSettingsList.Any())
                    {
                        foreach (KeyValuePair<string, bool> overlayOn in gameSettingsList[0].ATT_PerAppIsOverlayON)
                        {
                            gms.SetIsOverlayOn(overlayOn.Key, overlayOn.Value);
                        }
                    }

                    try
                    {
                        // GetIsOverlayOn is called once for each connected app while the
                        // user-mapping read lock is held. A failure is only logged and does not
                        // stop the add.
                        storageLockUserMapping.EnterReadLock();
                        foreach (string appName in connectedApps)
                        {
                            gms.GetIsOverlayOn(appName);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        this.LogMessage("AddGameToUserGameList: Exception setting per app overlay settings - {0}" + ex.Message);
                    }
                    finally
                    {
                        if (storageLockUserMapping.IsReadLockHeld)
                        {
                            storageLockUserMapping.ExitReadLock();
                        }
                    }

                    SetGameSettings(gaMask, gms, true, safeUserId, true);
                }
                if (signature.SourceEx == GameSourceEx.UWP)
                {
                    this.uwpHelper.GetUwpFullName(signature);
                }

                // The EntryGUID may have been replaced above, by CreateEntryGuid or by the
                // settings lookup. Internal and local-list membership is therefore checked again
                // against the final GUID. The user and master locks are released first, since the
                // extended list takes the local write lock, which comes before them in order.
                if (this.internalGameSignatures.ContainsKey(signature.EntryGUID))
                {
                    this.storageLockMgl.ExitReadLock();
                    this.storageLockUgl.ExitWriteLock();
                    AddInternalGameToExtendedGameList(signature, userId);
                    return GameScannerErrorCode.GS_SUCCESS;
                }

                // This check uses the local list obtained before the local read lock was released,
                // now tested against the final GUID.
                if (localGameList.Any(ug => ug.EntryGUID.Equals(signature.EntryGUID)))
                {
                    LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                    return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
                }

                if (File.Exists(signature.LaunchExe))
                {
                    FileVersionInfo ver = FileVersionInfo.GetVersionInfo(signature.LaunchExe);

                    // If the version wasn't already set...
                    if (string.IsNullOrEmpty(signature.Version) &&
                        (!string.IsNullOrEmpty(ver.ProductVersion)))
                    {
                        signature.Version = ver.ProductVersion.Replace(",", ".").Replace(" ", "");
                    }
                }
                // The signature is appended in memory before serialization. A newly created list
                // is stored only after the append.
                userGameList.Add(signature);
                if (userGameListCreated == true)
                {
                    UserGameList[safeUserId.ToLower()] = userGameList;
                }
                GameSignatureList gmList = new GameSignatureList(safeUserId, userGameList);
                string fileName = GetUserGameListPath(safeUserId);
                GetUserGameListRigPath(safeUserId);

                // The flag is set before serializing, so the update notification still fires if
                // writing the encrypted file fails. In that case the in-memory list already holds
                // the game and the code is GS_FAILED.
                try
                {
                    userGameListUpdated = true;
                    using (Aes aes = CreateAes())
                    {
                        // A fresh Aes instance from CreateAes encrypts the whole list to the path
                        // given by GetUserGameListPath and is disposed after the write.
                        this.serializers.CryptoXmlSerializer.Serialize<GameSignatureList>(aes, gmList, fileName);
                    }
                    LogMessage("AddGameToUserGameList: Game added to User's Game List..." + signature.DisplayName);
                }
                catch (Exception ex)
                {
                    LogMessage("AddGameToUserGameList: Failed to serialize game list - " + ex.Message);
                    errorCode = GameScannerErrorCode.GS_FAILED;
                }
            }
            catch (Exception ex)
            {
                // Exceptions inside the locked section are logged and the call returns GS_FAILED.
                LogMessage(string.Format("AddGameToUserGameList threw an exception: {0}", ex.Message));
                errorCode = GameScannerErrorCode.GS_FAILED;
            }
            finally
            {
                // Each lock is released only if this thread still holds it. This covers the early
                // returns, the early local release and the internal-game branch that exits two
                // locks itself.
                if (this.storageLockLgl.IsReadLockHeld)
                {
                    this.storageLockLgl.ExitReadLock();
                }

                if (this.storageLockUgl.IsWriteLockHeld)
                {
                    this.storageLockUgl.ExitWriteLock();
                }

                if (this.storageLockMgl.IsReadLockHeld)
                {
                    this.storageLockMgl.ExitReadLock();
                }
            }

            // The notification is raised outside every lock, and only after an attempt to persist.
            if (userGameListUpdated)
            {
                NotifyUserGameListXmlUpdated(userGameList, safeUserId);
            }

            return errorCode;
        }

        #endregion // Utils
    }
}
