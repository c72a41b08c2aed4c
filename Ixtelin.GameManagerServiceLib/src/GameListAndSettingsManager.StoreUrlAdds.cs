/*
 * Adds a game referenced by an internet shortcut URL to a user's game list, with one private
 * handler per launcher source (Bethesda, Epic, Steam, Twitch, Uplay) and two helpers for path
 * expansion and icon colour. The Bethesda, Epic and Twitch handlers find the installed game whose
 * launch URL equals the shortcut URL, look up a master-list signature with the same LaunchUrl,
 * resolve an executable, and pass a new GameSignature plus any master match to
 * AddGameToUserGameList. The Uplay handler derives product ids from the URL and resolves the
 * executable from Uplay configuration data before the same hand-off. The Steam handler does the
 * whole job itself: under the local, user and master list locks it checks for duplicates, merges
 * master settings, creates or reuses game settings, extracts an icon, appends the entry and writes
 * the encrypted user list, then notifies listeners after the locks are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System.Diagnostics;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        #region Util

        /// <summary>
        /// Resolves a Bethesda shortcut to an installed game and an executable. Returns GS_BAD_INFO
        /// when no installed game has a matching launch URL or no executable file is found;
        /// otherwise it returns whatever AddGameToUserGameList returns.
        /// </summary>
        private GameScannerErrorCode DoAddBethesdaUrlToUserGameList(string urlFilePath, string userId, InternetShortcut internetShortcut)
        {
            logger.Debug($"Adding BethesdaUrl: {internetShortcut.Url}");
            // The match uses string.Equals, so it is exact and case-sensitive, unlike the
            // case-insensitive dictionary built below.
            var installedBethesdaGame = bethesdaGamesReader.GetInstalledGames().FirstOrDefault(e => internetShortcut.Url.Equals(e.GetLaunchUrl()));
            var errorCode = GameScannerErrorCode.GS_BAD_INFO;
            GameSignature gs = null;
            string gameFile = null;
            List<string> exesFound = null;
            string gameRunningExes = null;
            string gameDisplayName = null;
            if (installedBethesdaGame != null)
            {
                // Create a Dictionary from LaunchUrl to Bethesda game signature entries in the MasterGameListDictionary
                var bethesdaGameLaunchUrlToGameSignatureDictionary = new Dictionary<string, GameSignature>(StringComparer.CurrentCultureIgnoreCase);
                // Later entries with the same LaunchUrl overwrite earlier ones, so at most one
                // master signature per URL survives; entries with no LaunchUrl are skipped.
                foreach (var ginfo in MasterGameListDictionary.Values.Where(m => m.SourceEx == GameSignature.GameSourceEx.BETHESDA))
                {
                    if (!String.IsNullOrEmpty(ginfo.LaunchUrl))
                    {
                        bethesdaGameLaunchUrlToGameSignatureDictionary[ginfo.LaunchUrl] = ginfo;
                    }
                }
                // Only backslash is treated as a separator when splitting and trimming the stored
                // paths below.
                var separatorChars = new char[] { '\\' };
                // If Bethesda game is already in master game list, use data from there.
                if (bethesdaGameLaunchUrlToGameSignatureDictionary.TryGetValue(internetShortcut.Url, out gs))
                {
                    // exeToCheck is the last folder name of the install path, e.g. 'Foo' for
                    // 'C:\Games\Foo'. It is compared with the first backslash segment of the
                    // master DefaultFolderExe, e.g. 'Foo' from '\Foo\bin\foo.exe'. The comparison
                    // is ordinal and case-sensitive, and the master data is used only when both
                    // values agree.
                    string exeToCheck = Path.GetFileName(installedBethesdaGame.Path);
                    string exeFound = gs.DefaultFolderExe.Split(separatorChars, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

                    if (!String.IsNullOrEmpty(exeToCheck) && !String.IsNullOrEmpty(exeFound) && exeToCheck.Equals(exeFound))
                    {
                        // Each component is joined to the parent of the install folder, which fits
                        // the check above requiring DefaultFolderExe to start with the install
                        // folder name; in the example the parent is 'C:\Games'.
                        var igDir = Path.GetDirectoryName(installedBethesdaGame.Path.TrimEnd(separatorChars));
                        // 32-bit components are appended after the default ones, so an existing
                        // default component is found first.
                        var components = gameSignatureHelper.GetComponents(gs.DefaultFolderExe).ToList();
                        if (!String.IsNullOrEmpty(gs.DefaultFolderExe32))
                        {
                            var component32s = gameSignatureHelper.GetComponents(gs.DefaultFolderExe32);
                            if (component32s.Length > 0) components.AddRange(component32s);
                        }

                        // The first component that exists on disk becomes the game file. If none
                        // exists, gameFile stays empty and the folder scan below runs.
                        foreach (var component in components)
                        {
                            var compToCheck = Path.Combine(igDir, component.Trim(separatorChars));
                            if (pathwrapper.FileExists(compToCheck))
                            {
                                gameFile = compToCheck;
                                break;
                            }
                        }
                    }
                }

                // This runs both when there is no master entry and when the master entry yielded
                // no file. In this handler DisplayName is set only here, so a signature built from
                // master data alone carries a null DisplayName.
                if (String.IsNullOrEmpty(gameFile))
                {
                    gameDisplayName = installedBethesdaGame.DisplayName;
                    // Blacklisted executables are excluded by file name. A single remaining
                    // top-level exe is taken as the game, and RunningExe stays null.
                    var topLevelExes = Directory.EnumerateFiles(installedBethesdaGame.Path, @"*.exe", SearchOption.TopDirectoryOnly).Where(f => !blackListedExes.Contains(Path.GetFileName(f))).ToList();
                    if (topLevelExes.Count == 1)
                    {
                        gameFile = topLevelExes[0];
                    }
                    else
                    {
                        // The recursive scan runs when the top level has zero or several
                        // candidates.
                        var allExes = Directory.EnumerateFiles(installedBethesdaGame.Path, @"*.exe", SearchOption.AllDirectories).Where(f => !blackListedExes.Contains(Path.GetFileName(f))).ToList();
                        if (allExes.Count == 1)
                        {
                            gameFile = allExes[0];
                        }
                        else
                        {
                            // With several exes, the first one enumerated becomes LaunchExe and
                            // all of them are recorded as running exes. With none, gameFile is
                            // null and the method returns GS_BAD_INFO.
                            gameFile = allExes.FirstOrDefault();
                            exesFound = allExes;
                            if (exesFound != null && exesFound.Any())
                            {
                                var trimmedFolderName = Path.GetFileName(installedBethesdaGame.Path);
                                var gameRunningExesString = new StringBuilder();
                                for (int i = 0; i < exesFound.Count; i++)
                                {
                                    if (i != 0) gameRunningExesString.Append("|");
                                    // Each path is rewritten relative to the install folder name
                                    // and changed in place in the list. For example, install
                                    // 'C:\Games\Foo' with 'C:\Games\Foo\a.exe' and
                                    // 'C:\Games\Foo\bin\b.exe' gives RunningExe
                                    // '\Foo\a.exe|\Foo\bin\b.exe'.
                                    exesFound[i] = exesFound[i].Replace(installedBethesdaGame.Path, @"\" + trimmedFolderName);
                                    gameRunningExesString.Append(exesFound[i]);
                                }
                                gameRunningExes = gameRunningExesString.ToString();
                            }
                        }
                    }
                }
            }

            // gameFile is set only inside the installed-game branch, so installedBethesdaGame is
            // non-null whenever this check passes.
            if (!String.IsNullOrEmpty(gameFile) && pathwrapper.FileExists(gameFile))
            {
                var gameSignature = new GameSignature()
                {
                    LaunchExe = gameFile,
                    LaunchUrl = internetShortcut.Url,
                    DisplayName = gameDisplayName,
                    DisplayIconPath = installedBethesdaGame.IconPath,
                    RegistryKey = installedBethesdaGame.RegistryKey,
                    RegistryPathKeyName = installedBethesdaGame.RegistryValue,
                    RunningExe = gameRunningExes,
                    SourceEx = GameSignature.GameSourceEx.BETHESDA
                };
                // The master match gs is passed along with the new signature; it is null when no
                // master entry matched.
                errorCode = AddGameToUserGameList(gameSignature, userId, GameSignature.DetectMethod.ADD_URL, gs);
            }
            else
            {
                errorCode = GameScannerErrorCode.GS_BAD_INFO;
            }
            return errorCode;
        }

        /// <summary>
        /// Follows the Bethesda flow using Epic's InstallLocation, with two differences.
        /// DisplayName comes from the master entry or from the install folder name. The exe scan
        /// runs only when no master entry matches, so a master entry whose components are all
        /// missing ends in GS_BAD_INFO.
        /// </summary>
        private GameScannerErrorCode DoAddEpicUrlToUserGameList(string urlFilePath, string userId, InternetShortcut internetShortcut)
        {
            logger.Debug($"Adding EpicUrl: {internetShortcut.Url}");
            var installedEpicGame = epicLauncherInstalledGamesReader.GetInstalledGames().FirstOrDefault(e => internetShortcut.Url.Equals(e.GetLaunchUrl()));
            var errorCode = GameScannerErrorCode.GS_BAD_INFO;
            GameSignature gs = null;
            string gameFile = null;
            List<string> exesFound = null;
            string gameRunningExes = null;
            string gameDisplayName = null;
            if (installedEpicGame != null)
            {
                // Create a Dictionary from LaunchUrl to Epic game signature entries in the MasterGameListDictionary
                var epicGameLaunchUrlToGameSignatureDictionary = new Dictionary<string, GameSignature>(StringComparer.CurrentCultureIgnoreCase);
                foreach (var ginfo in MasterGameListDictionary.Values.Where(m => m.SourceEx == GameSignature.GameSourceEx.EPIC))
                {
                    if (!String.IsNullOrEmpty(ginfo.LaunchUrl))
                    {
                        epicGameLaunchUrlToGameSignatureDictionary[ginfo.LaunchUrl] = ginfo;
                    }
                }
                var separatorChars = new char[] { '\\' };
                // If Epic game is already in master game list, use data from there.
                if (epicGameLaunchUrlToGameSignatureDictionary.TryGetValue(internetShortcut.Url, out gs))
                {
                    // This is the same folder-name versus first-segment check as for Bethesda,
                    // applied to InstallLocation.
                    string exeToCheck = Path.GetFileName(installedEpicGame.InstallLocation);
                    string exeFound = gs.DefaultFolderExe.Split(separatorChars, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

                    if (!String.IsNullOrEmpty(exeToCheck) && !String.IsNullOrEmpty(exeFound) && exeToCheck.Equals(exeFound))
                    {
                        var igDir = Path.GetDirectoryName(installedEpicGame.InstallLocation.TrimEnd(separatorChars));
                        var components = gameSignatureHelper.GetComponents(gs.DefaultFolderExe).ToList();
                        if (!String.IsNullOrEmpty(gs.DefaultFolderExe32))
                        {
                            var component32s = gameSignatureHelper.GetComponents(gs.DefaultFolderExe32);
                            if (component32s.Length > 0) components.AddRange(component32s);
                        }

                        foreach (var component in components)
                        {
                            var compToCheck = Path.Combine(igDir, component.Trim(separatorChars));
                            if (pathwrapper.FileExists(compToCheck))
                            {
                                gameFile = compToCheck;
                                gameDisplayName = gs.DisplayName;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // The install folder name is the display name and also the prefix used when
                    // rewriting running-exe paths below.
                    gameDisplayName = Path.GetFileName(installedEpicGame.InstallLocation);
                    var topLevelExes = Directory.EnumerateFiles(installedEpicGame.InstallLocation, @"*.exe", SearchOption.TopDirectoryOnly).Where(f => !blackListedExes.Contains(Path.GetFileName(f))).ToList();
                    if (topLevelExes.Count == 1)
                    {
                        gameFile = topLevelExes[0];
                    }
                    else
                    {
                        var allExes = Directory.EnumerateFiles(installedEpicGame.InstallLocation, @"*.exe", SearchOption.AllDirectories).Where(f => !blackListedExes.Contains(Path.GetFileName(f))).ToList();
                        if (allExes.Count == 1)
                        {
                            gameFile = allExes[0];
                        }
                        else
                        {
                            gameFile = allExes.FirstOrDefault();
                            exesFound = allExes;
                            if (exesFound != null && exesFound.Any())
                            {
                                var gameRunningExesString = new StringBuilder();
                                for (int i = 0; i < exesFound.Count; i++)
                                {
                                    if (i != 0) gameRunningExesString.Append("|");
                                    // For example, InstallLocation 'D:\Epic\Bar' and
                                    // 'D:\Epic\Bar\Bin\x.exe' give '\Bar\Bin\x.exe'.
                                    exesFound[i] = exesFound[i].Replace(installedEpicGame.InstallLocation, @"\" + gameDisplayName);
                                    gameRunningExesString.Append(exesFound[i]);
                                }
                                gameRunningExes = gameRunningExesString.ToString();
                            }
                        }
                    }
                }
            }

            // Epic signatures carry no icon or registry fields, unlike the Bethesda and Twitch
            // ones.
            if (!String.IsNullOrEmpty(gameFile) && pathwrapper.FileExists(gameFile))
        {
            var gameSignature = new GameSignature()
            {
                LaunchExe = gameFile,
                LaunchUrl = internetShortcut.Url,
                DisplayName = gameDisplayName,
                RunningExe = gameRunningExes,
                SourceEx = GameSignature.GameSourceEx.EPIC
            };
            errorCode = AddGameToUserGameList(gameSignature, userId, GameSignature.DetectMethod.ADD_URL, gs);
        }
        else
        {
            errorCode = GameScannerErrorCode.GS_BAD_INFO;
        }
        return errorCode;
    }

    /// <summary>
    /// Adds a Steam shortcut itself rather than through AddGameToUserGameList, except for large app
    /// ids. Returns GS_BAD_INFO when the shortcut gives no usable signature, and
    /// GS_LOCAL_LIST_ITEM_FOUND or GS_USER_LIST_ITEM_FOUND for duplicates. Otherwise it returns
    /// GS_SUCCESS.
    /// </summary>
    private GameScannerErrorCode DoAddSteamUrlToUserGameList(string urlFilePath, string userId, InternetShortcut internetShortcut)
        {
            logger.Debug($"Adding SteamUrl: {internetShortcut.Url}");

            // The safe id is used for every list key and path below; dictionary keys are its
            // lower-case form.
            var safeUserId = GetSafeUserId(userId);

            // Allow to add any Steam ID above 2,147,483,647
            if (UInt64.TryParse(internetShortcut.Url.Replace(SteamUrlPrefix, String.Empty), out ulong gameId))
            {
                // These ids skip parsing of the .url file. The signature holds only the shortcut's
                // IconFile as LaunchExe and goes to the AddGameToUserGameList overload that takes
                // a null third argument.
                if (gameId > 0x7FFFFFFF)
                {
                    var gameSignature = new GameSignature
                    {
                        LaunchExe = internetShortcut.IconFile,
                    };

                    return AddGameToUserGameList(gameSignature, safeUserId, null);
                }
            }

            // Ids that fail to parse, or are at most 0x7FFFFFFF, fall through to parsing the .url
            // file itself.
            var signature = ExtractGameSignatureFromSteamUrl(urlFilePath);

            // The extracted LaunchExe must name an existing directory, checked with
            // Directory.Exists; otherwise the entry is rejected before any lock is taken.
            if (String.IsNullOrEmpty(signature?.LaunchExe) || !Directory.Exists(signature.LaunchExe))
    {
        return GameScannerErrorCode.GS_BAD_INFO;
    }

    // This stays GS_SUCCESS unless an early return happens. An exception in the try block is only
    // logged, so the caller still sees success, but no notification is sent because newEntryAdded
    // stays false.
    var errorCode = GameScannerErrorCode.GS_SUCCESS;

    List<GameSignature> gameSignatureList = null;
    var newEntryAdded = false;

    try
    {
        // Locks are taken in the order local, user, master, and the user list gets the write lock
        // because it is changed below. Early returns inside the try still pass through finally,
        // which releases whatever is held.
        storageLockLgl.EnterReadLock();
        storageLockUgl.EnterWriteLock();
        storageLockMgl.EnterReadLock();

        // A missing key and a null list both become an empty local list.
        if (!localGameLists.TryGetValue(safeUserId.ToLower(), out var gameList)) gameList = new List<GameSignature>();
        if (gameList == null) gameList = new List<GameSignature>();

        // The condition tests the extracted signature's SourceEx. So for a Steam signature, any
        // local entry with the same SourceExId counts, whatever that entry's own source is.
        var gameEntry = gameList.Any(s => signature.SourceEx == GameSignature.GameSourceEx.STEAM && signature.SourceExId.Equals(s.SourceExId));
        if (gameEntry)
        {
            LogMessage("AddSteamUrlToUserGameList: GS_LOCAL_LIST_ITEM_FOUND");
            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
        }

        // The local list read lock is released once the first duplicate check is done; gameList is
        // read again further down.
        storageLockLgl.ExitReadLock();

        var newList = false;
        // newList records whether the list must be stored back into UserGameList after the new
        // entry is appended.
        if (!UserGameList.TryGetValue(safeUserId.ToLower(), out gameSignatureList))
        {
            newList = true;
            gameSignatureList = new List<GameSignature>();
        }

        if (gameSignatureList == null)
        {
            newList = true;
            gameSignatureList = new List<GameSignature>();
        }

        var userGameEntry = gameSignatureList.Any(s => s.SourceEx == GameSignature.GameSourceEx.STEAM && signature.SourceExId.Equals(s.SourceExId));
        if (userGameEntry)
        {
            LogMessage("AddSteamUrlToUserGameList: GS_LOCAL_LIST_ITEM_FOUND");
            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
        }

        // A master match requires a Steam source and an equal SourceExId. Settings, launch helpers
        // and, further down, the default-folder exes are copied from the match.
        var signatureFound = MasterGameListDictionary.Values.FirstOrDefault(s => s.SourceEx == GameSignature.GameSourceEx.STEAM && signature.SourceExId.Equals(s.SourceExId));
        if (signatureFound != null)
        {
            LogMessage("AddSteamUrlToUserGameList: Matched signature found in master list, assign render option");

            signature.CopyGameSignatureSettings(signatureFound);
            signature.LaunchHelper = signatureFound.LaunchHelper;
            signature.LaunchHelperExcludables = signatureFound.LaunchHelperExcludables;
            gameSignatureHelper.FixLaunchHelpers(signature);
        }

        // With no master entry, a fresh EntryGUID is built, the overlay defaults to off with the
        // toggle enabled, and a missing display name is filled in. For a Steam signature the GUID
        // comes from SourceExId, otherwise from DisplayName.
        if (signatureFound == null)
        {
            if (signature.SourceEx == GameSignature.GameSourceEx.STEAM || signature.SourceEx == GameSignature.GameSourceEx.STEAM)
            {
                signature.EntryGUID = CreateEntryGuid(signature.SourceEx, signature.SourceExId);
            }
            else
            {
                signature.EntryGUID = CreateEntryGuid(signature.SourceEx, signature.DisplayName);
            }
            signature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
            signature.OverlayEnabled = "1"; // Default means Toggle/Enabled
            if (String.IsNullOrEmpty(signature.DisplayName)) signature.DisplayName = GetCorrectDisplayName(signature);
        }

        signature.MachineID = machineId; // Used to distinguish installed on current machine from elsewhere
        signature.DetectingMethod = GameSignature.DetectMethod.ADD_URL;
        signature.LastInteractTime = DateTime.Now;

        if (signatureFound != null)
        {
            signature.DefaultFolderExe = signatureFound.DefaultFolderExe;
            signature.DefaultFolderExe32 = signatureFound.DefaultFolderExe32;
            gameSignatureHelper.FixLaunchExe(signature);
        }

        gameSignatureHelper.ExtractDefaultFolderExe(signature, signature.LaunchExe);

        var gameinfo = new GameInfo(signature);
        // Stored settings for this game win: their EntryGUID replaces the one computed above, so
        // the GUID duplicate checks below compare against the stored identity.
        var gameSettings = GetGameSettings(gameinfo, safeUserId);
        if (gameSettings != null)
        {
            signature.EntryGUID = gameSettings.INFO_EntryGUID;
        }
        else
        {
            // New settings start with the overlay on only when the master entry has OverlayEnabled
            // "1" and OverlayDefault TRUE. Without a master entry, both overlay and HW boost start
            // off.
            var settings = new GameSettings(signature);
            if (signatureFound != null)
            {
                settings.ATT_IsOverlayON = signatureFound.OverlayEnabled == "1" && signatureFound.OverlayDefault == GameSignature.OverlayDefaultSetting.TRUE;
            }
            else
            {
                settings.ATT_IsHWBoostON = false;
                settings.ATT_IsOverlayON = false;
            }
            // Per-app overlay choices are inherited from the first stored settings whose
            // INFO_LaunchExe equals this game's, ignoring case.
            var tempSettings = GetGameSettings(gameinfo, safeUserId, g => (!String.IsNullOrEmpty(g.INFO_LaunchExe) && g.INFO_LaunchExe.Equals(gameinfo.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase)));

            if (tempSettings != null && tempSettings.Any())
            {
                foreach (var tempSetting in tempSettings[0].ATT_PerAppIsOverlayON)
                {
                    settings.SetIsOverlayOn(tempSetting.Key, tempSetting.Value);
                }
            }

            // connectedApps is read under the user-mapping read lock, and each GetIsOverlayOn call
            // adds that app's entry. A failure here is logged, and the remaining steps continue.
            try
            {
                storageLockUserMapping.EnterReadLock();
                foreach (var apn in connectedApps)
                {
                    settings.GetIsOverlayOn(apn); // Sets value to the dictionary
                }
            }
            catch (Exception ex)
            {
                LogMessage($"AddGameToUserGameList: Exception setting per app overlay settings - {ex.Message}");
            }
            finally
            {
                if (storageLockUserMapping.IsReadLockHeld)
                {
                    storageLockUserMapping.ExitReadLock();
                }
            }

            SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, settings, true, safeUserId, true);
        }

        var outputDir = GetIconFolder(safeUserId);
        // Icon extraction first tries the shortcut's own IconFile, then falls back to the overload
        // without it if that fails.
        if (!iconExtractorFacade.ExtractIconDisplayPath(signature, outputDir, internetShortcut.IconFile))
        {
            iconExtractorFacade.ExtractIconDisplayPath(signature, outputDir);
        }

        // These checks compare the final EntryGUID, which may have come from stored settings,
        // against both the user list and the local list.
        var userGameFound = gameSignatureList.Any(g => g.EntryGUID == signature.EntryGUID);
        if (userGameFound)
        {
            LogMessage("GS_AddGame2UserGameList: GS_USER_LIST_ITEM_FOUND");
            return GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND;
        }

        var localGameFound = gameList.Any(g => g.EntryGUID == signature.EntryGUID);
        if (localGameFound)
        {
            LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
            return GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND;
        }

        // The entry is appended to the list object already held in UserGameList when the user had
        // one; otherwise the new list is stored under the lower-case id.
        gameSignatureList.Add(signature);

        if (newList) UserGameList[safeUserId.ToLower()] = gameSignatureList; // If a new Userid was added, need to PUT it back 

        // Need to add along with existing entries in UserGameList                    
        var usergameslist = new GameSignatureList(safeUserId, gameSignatureList);
        // Serialize and save to disk
        var path = GetUserGameListPath(safeUserId);
        var rigPath = GetUserGameListRigPath(safeUserId); // write to rigging folder for PC mode cosole launch.

        using (var aes = CreateAes())
        {
            // The whole user list, not only the new entry, is encrypted with the AES instance from
            // CreateAes and written to path; the using block disposes that instance afterwards.
            serializers.CryptoXmlSerializer.Serialize(aes, usergameslist, path);
            // Rig_only not needed as games are added in standard Mode only. (Need full Userid for new GAME_SETTINGS format.)
        }

        LogMessage("AddSteamUrlToUserGameList: Game added to User's Game List..." + signature.DisplayName);

        newEntryAdded = true;
    }
    catch (Exception ex)
    {
        LogMessage($"AddSteamUrlToUserGameList threw an exception: {ex.Message}");
    }
    finally
    {
        // Each lock is released only if still held, because the local read lock may already have
        // been released and early returns can leave any of the three held.
        if (storageLockLgl.IsReadLockHeld)
        {
            storageLockLgl.ExitReadLock();
        }
        if (storageLockUgl.IsWriteLockHeld)
        {
            storageLockUgl.ExitWriteLock();
        }
        if (storageLockMgl.IsReadLockHeld)
        {
            storageLockMgl.ExitReadLock();
        }
    }

    // Notification happens after all locks are released, and only when the write completed.
    if (newEntryAdded)
    {
        NotifyUserGameListXmlUpdated(gameSignatureList, safeUserId);
    }

    return errorCode;
}

/// <summary>
/// Takes the executable straight from the installed Twitch game's FilePath, with no folder scan.
/// The master entry with the same LaunchUrl, if any, is passed on with the new signature.
/// </summary>
private GameScannerErrorCode DoAddTwitchUrlToUserGameList(string urlFilePath, string userId, InternetShortcut internetShortcut)
{
    logger.Debug($"Adding TwitchUrl: {internetShortcut.Url}");
    var installedTwitchGame = twitchGamesDataReader.GetInstalledGames().FirstOrDefault(e => internetShortcut.Url.Equals(e.GetLaunchUrl()));
    var errorCode = GameScannerErrorCode.GS_BAD_INFO;
    GameSignature gs = null;
    string gameFile = null;
    if (installedTwitchGame != null)
    {
        // Create a Dictionary from LaunchUrl to twitch game signature entries in the MasterGameListDictionary
        var twitchGameLaunchUrlToGameSignatureDictionary = new Dictionary<string, GameSignature>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var ginfo in MasterGameListDictionary.Values.Where(m => m.SourceEx == GameSignature.GameSourceEx.TWITCH))
        {
            if (!String.IsNullOrEmpty(ginfo.LaunchUrl))
            {
                twitchGameLaunchUrlToGameSignatureDictionary[ginfo.LaunchUrl] = ginfo;
            }
        }
        // If Twitch game is already in master game list, use data from there.
        twitchGameLaunchUrlToGameSignatureDictionary.TryGetValue(internetShortcut.Url, out gs);
        gameFile = installedTwitchGame.FilePath;
    }

    // installedTwitchGame is non-null here because gameFile is set only when a game matched.
    if (!String.IsNullOrEmpty(gameFile) && pathwrapper.FileExists(gameFile))
    {
        var gameSignature = new GameSignature()
        {
            LaunchExe = gameFile,
            LaunchUrl = internetShortcut.Url,
            DisplayName = installedTwitchGame.Title,
            RegistryKey = installedTwitchGame.RegistryKey,
            RegistryPathKeyName = installedTwitchGame.RegistryValue,
            SourceEx = GameSignature.GameSourceEx.TWITCH
        };
        errorCode = AddGameToUserGameList(gameSignature, userId, GameSignature.DetectMethod.ADD_URL, gs);
    }
    else
    {
        errorCode = GameScannerErrorCode.GS_BAD_INFO;
    }
    return errorCode;
}

/// <summary>
/// Parses a product id and a parent id from the URL, looks up the launch exe in Uplay configuration
/// data, and adds the result through AddGameToUserGameList. Failing to find an id or an exe yields
/// GS_BAD_INFO.
/// </summary>
private GameScannerErrorCode DoAddUplayUrlToUserGameList(string urlFilePath, string userId, InternetShortcut internetShortcut)
{
    logger.Debug($"Adding UplayUrl: {internetShortcut.Url}");
    var uplayProductId = String.Empty;
    try
    {
        // The id is the regex match with surrounding slashes trimmed. A failed match, an empty id
        // or an exception each end the method here.
        var match = UplayIdRegEx.Match(internetShortcut.Url);
        if (match.Success) uplayProductId = match.Value.Trim('/');
        if (String.IsNullOrEmpty(uplayProductId))
        {
            LogMessage($"AddSteamUrlToUserGameList: Failed to extract Uplay game ID ({urlFilePath}): {internetShortcut.Url}");
            return GameScannerErrorCode.GS_BAD_INFO;
        }
    }
    catch (Exception ex)
    {
        LogMessage($"AddSteamUrlToUserGameList: Error extracting Uplay game ID ({urlFilePath} - {internetShortcut.Url}): {ex.Message}");
        return GameScannerErrorCode.GS_BAD_INFO;
    }

    // Extract parent ID

    int parentProductId;

    try
    {
        // The parent id is the text after the last '/', e.g. a URL ending '/4567' gives 4567.
        // Non-numeric text leaves it 0, as does a URL with no '/', where the index is -1 and the
        // whole URL fails to parse.
        var lastHyphenIndex = internetShortcut.Url.LastIndexOf("/");
        if (!Int32.TryParse(internetShortcut.Url.Substring(lastHyphenIndex + 1, internetShortcut.Url.Length - lastHyphenIndex - 1), out parentProductId)) parentProductId = 0;
    }
    catch (Exception)
    {
            parentProductId = 0;
    }

    // The first pass uses only entries with no ThirdPartyPlatform and may consult the registry.
    var uplayData = uplayConfigurationDataReader.GetUplayData(true);
    var nonThirdPartyUplayData = uplayData.Where(u => u.ThirdPartyPlatform == null).ToList();

    var launchExe = ExtractUplayLaunchExe(uplayProductId, parentProductId, nonThirdPartyUplayData, tryRegistry: true);
    if (launchExe == null)
    {
            var thirdPartyUplayData = uplayData.Where(u => u.ThirdPartyPlatform != null).ToList();

            // Not a Product Id on Uplay, could be Epic Third Party or if not found there (na for now) it could be Steam, so make a second pass.
            launchExe = ExtractUplayLaunchExe(uplayProductId, parentProductId, thirdPartyUplayData, tryRegistry: false);
    }

    if (launchExe != null)
    {
        var gameSignature = new GameSignature()
        {
            LaunchExe = launchExe.LaunchExe,
            LaunchUrl = internetShortcut.Url,
            RegistryKey = launchExe.RegistryKey,
            RegistryPathKeyName = launchExe.RegistryValue,
            DisplayName = launchExe.DisplayName,
            SourceEx = GameSignature.GameSourceEx.UPLAY
        };
        // No master signature is passed for Uplay entries.
        return AddGameToUserGameList(gameSignature, userId, GameSignature.DetectMethod.ADD_URL, null);
    }
    return GameScannerErrorCode.GS_BAD_INFO;
}

/// <summary>
/// Expands environment variables first, then replaces any remaining %Name% whose Name parses,
/// ignoring case, as an Environment.SpecialFolder. For example, '%MyDocuments%\Games' becomes the
/// Documents path plus '\Games'. Unrecognised %...% tokens are left as they are, and null or empty
/// input is returned unchanged.
/// </summary>
private string ExpandVariables(string path)
{
    if (String.IsNullOrEmpty(path))
    {
        return path;
    }

    // The lazy '+?' makes each match stop at the next '%', so '%A%\%B%' yields two tokens rather
    // than one spanning both.
    var regex = new Regex(@"%(.+?)%");
    var expanded = Environment.ExpandEnvironmentVariables(path);
    var matches = regex.Matches(expanded);
    foreach (Match match in matches)
    {
        if (Enum.TryParse(match.Groups[1].Value, true, out Environment.SpecialFolder specialFolder))
        {
            var specialFolderPath = Environment.GetFolderPath(specialFolder);
            expanded = expanded.Replace(match.Value, specialFolderPath);
        }
    }
    return expanded;
}

/// <summary>
/// Returns the most frequent pixel colour that is neither pure white nor pure black and is more
/// than half opaque (alpha above 127), formatted as '#AARRGGBB'. For example, alpha 255, red 16,
/// green 32, blue 48 gives '#FF102030'. A load or read failure, or an image with no qualifying
/// colour, yields DefaultGameColor.
/// </summary>
private string ExtractBackgroundColor(string iconPath)
{
    string backgroundColor = null;
    try
    {
        // The image is copied into a Bitmap so GetPixel can be used; the using blocks dispose
        // both.
        using (var originalImage = System.Drawing.Image.FromFile(iconPath))
        {
            using (var originalBitmap = new Bitmap(originalImage))
            {
                var colorDictionary = new Dictionary<Color, int>();
                // Every pixel is visited with GetPixel, so the cost grows with width times height.
                for (var x = 0; x < originalBitmap.Width; x++)
                {
                    for (var y = 0; y < originalBitmap.Height; y++)
                    {
                        var pixelColor = originalBitmap.GetPixel(x, y);
                        if (colorDictionary.TryGetValue(pixelColor, out int count))
                        {
                            colorDictionary[pixelColor]++;
                        }
                        else
                        {
                            colorDictionary[pixelColor] = 1;
                        }
                    }
                }
                foreach (var color in colorDictionary.OrderByDescending(kvp => kvp.Value).Select(kvp => kvp.Key))
                {
                    // ToArgb compares channel values only, so a named Color and an unnamed one
                    // with the same channels count as equal.
                    if (color.ToArgb() != Color.White.ToArgb() && color.ToArgb() != Color.Black.ToArgb() && color.A > 127)
                    {
                        backgroundColor = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
                        break;
                    }
                }
            }
        }
    }
    catch (Exception)
    {
        backgroundColor = DefaultGameColor;
    }

    if (String.IsNullOrEmpty(backgroundColor))
    {
        backgroundColor = DefaultGameColor;
    }

    return backgroundColor;
}
   
        #endregion Util
    }
}
