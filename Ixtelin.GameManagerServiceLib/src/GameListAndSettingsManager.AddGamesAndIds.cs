/*
 * Adds a game to a user's stored game list, and contains the helpers that build its identifiers
 * and encryption objects. AddGameToUserGameListReturnGS rejects calls made during a scan and
 * routes internal games and manual .url shortcuts elsewhere. It then checks the local and user
 * lists for duplicates and matches the game against the master list to copy settings. It fills in
 * identity, icon, folder and settings data and writes the user list as AES-encrypted XML. The
 * local, user and master list locks are taken in that order and released in a finally block.
 * Listeners are notified only after every lock is released. CreateEntryGuid, CreateHashValue and
 * CreateMachineId turn text into stable hex-based identifiers.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Digests;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        /// <summary>
        /// Returns a result code paired with the signature as stored, or with null when the game is
        /// rejected as bad or as a duplicate. The signature passed in is changed in place with
        /// matched settings, the GUID, icon and version. When mglSignature is given, it is used as
        /// the master match and duplicates are checked by full path instead of by file name.
        /// </summary>
        private Tuple<GameScannerErrorCode, GameSignature> AddGameToUserGameListReturnGS(GameSignature signature, string userId, GameSignature.DetectMethod detectMethod, GameSignature mglSignature = null)
        {
            LogMessage("GS_AddGame2UserGameList: LaunchExe: " + (string.IsNullOrEmpty(signature.LaunchExe) ? "Empty" : signature.LaunchExe));

            // Lists are not changed while a scan runs. The caller gets GS_SCAN_IN_PROGRESS and a
            // null signature, and no lock has been taken yet.
            if (this.gameScannerState != null && this.gameScannerState.IsScanning)
            {
                this.LogMessage("GS_AddGame2UserGameList: GS_SCAN_IN_PROGRESS");
                return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_SCAN_IN_PROGRESS, null);
            }

            // A signature whose EntryGUID is a key of internalGameSignatures goes only to the
            // extended local list. It is reported as GS_SUCCESS without touching the user list.
            if (this.internalGameSignatures.ContainsKey(signature.EntryGUID))
            {
                this.AddInternalGameToExtendedGameList(signature, userId);
                return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_SUCCESS, signature);
            }

            // URL needs to be processed first
            if (detectMethod == GameSignature.DetectMethod.MANUAL
                && !string.IsNullOrEmpty(signature.LaunchExe)
                && signature.LaunchExe.EndsWith("url", StringComparison.CurrentCultureIgnoreCase))
            {
                // Only the success code and the two duplicate codes end the call here. Any other
                // code from the URL path, such as GS_BAD_INFO, falls through, and the shortcut
                // file is then handled as an ordinary launch path.
                GameScannerErrorCode urlError = this.AddUrlToUserGameList(signature.LaunchExe, userId);
                if (urlError == GameScannerErrorCode.GS_SUCCESS)
                {
                    return new Tuple<GameScannerErrorCode, GameSignature>(urlError, signature);
                }
                else if (urlError == GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND)
                {
                    return new Tuple<GameScannerErrorCode, GameSignature>(urlError, signature);
                }
                else if (urlError == GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND)
                {
                    return new Tuple<GameScannerErrorCode, GameSignature>(urlError, signature);
                }
            }

            // The sanitised id is lowercased wherever it keys UserGameList or localGameLists, so
            // ids that differ only in case share one list.
            string safeUserId = this.GetSafeUserId(userId);
            GameScannerErrorCode gameScanReturnCode = GameScannerErrorCode.GS_SUCCESS;

            List<GameSignature> gameList = null;
            bool isXmlUpdated = false;

            try
            {
                string fileName;

                // Lock order is local list read, then user list write, then master list read.
                // Every exit path, including the early returns inside this try, relies on the
                // finally block to release whichever of these are still held.
                this.storageLockLgl.EnterReadLock();
                this.storageLockUgl.EnterWriteLock();
                this.storageLockMgl.EnterReadLock();

                // An empty LaunchExe, or one for which pathwrapper.DirectoryExists returns false,
                // is rejected with GS_BAD_INFO and a null signature.
                if (string.IsNullOrEmpty(signature.LaunchExe) || !this.pathwrapper.DirectoryExists(signature.LaunchExe))
                {
                    LogMessage("GS_AddGame2UserGameList: GS_BAD_INFO");
                    return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_BAD_INFO, null);
                }

                // A user with no local list gets an empty list here. The empty list is not stored
                // back, so the local checks below simply find nothing.
                if ((!this.localGameLists.TryGetValue(safeUserId.ToLower(), out var localList) || (localList == null)))
                {
                    localList = new List<GameSignature>();
                }

                if (localList == null)
                {
                    localList = new List<GameSignature>();
                }

                // Path.GetFileName can throw on malformed paths. An empty fileName then turns off
                // the file-name duplicate checks and the file-name-gated master lookups below.
                try
                {
                    fileName = Path.GetFileName(signature.LaunchExe);
                }
                catch (Exception ex)
                {
                    fileName = string.Empty;
                    this.LogMessage($"GS_AddGame2UserGameList: Failed to get FileName ({signature.LaunchExe}) - {ex.Message}");
                }

                if (mglSignature != null)
                {
                    // With a master signature supplied, a local entry counts as a duplicate only
                    // if its full LaunchExe is equal, ignoring case.
                    if (localList.Any(g => g.LaunchExe.Equals(signature.LaunchExe, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        this.LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                        return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND, null);
                    }
                }
                else
                {
                    // Without a master signature, matching is by file name alone, against either
                    // LaunchExe or LaunchHelper. For example, "D:\Other\game.exe" is reported as
                    // GS_LOCAL_LIST_ITEM_FOUND when the local list holds "C:\Games\game.exe".
                    if (!string.IsNullOrEmpty(fileName) && localList.Any(g =>
                        Path.GetFileName(g.LaunchExe).Equals(fileName, StringComparison.CurrentCultureIgnoreCase) ||
                        (!string.IsNullOrEmpty(g.LaunchHelper)
                            && Path.GetFileName(g.LaunchHelper).Equals(fileName, StringComparison.CurrentCultureIgnoreCase))))
                    {
                        this.LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                        return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND, null);
                    }
                }

                // The local list read lock is released once the local duplicate checks are done.
                // The user write lock and the master read lock stay held until the list is saved.
                this.storageLockLgl.ExitReadLock();

                bool newList = false;
                // newList records that the list was built here. It is put into UserGameList only
                // after the game has actually been added, so rejected calls leave no empty entry
                // behind.
                if ((!this.UserGameList.TryGetValue(safeUserId.ToLower(), out gameList) || (gameList == null)))
                {
                    newList = true;
                    gameList = new List<GameSignature>();
                }

                if (gameList == null)
                {
                    newList = true;
                    gameList = new List<GameSignature>();
                }

                if (mglSignature != null)
                {
                    // The same two duplicate checks are run against the user's own list. Only the
                    // file-name branch reports GS_USER_LIST_ITEM_FOUND.
                    if (gameList.Any(g => g.LaunchExe.Equals(signature.LaunchExe, StringComparison.CurrentCultureIgnoreCase)))
                    {
                        this.LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");

                        return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND, null);
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(fileName) && gameList.Any(g =>
                        Path.GetFileName(g.LaunchExe).Equals(fileName, StringComparison.CurrentCultureIgnoreCase) ||
                        (!string.IsNullOrEmpty(g.LaunchHelper)
                            && Path.GetFileName(g.LaunchHelper).Equals(fileName, StringComparison.CurrentCultureIgnoreCase))))
                    {
                        this.LogMessage("GS_AddGame2UserGameList: GS_USER_LIST_ITEM_FOUND");
                        return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND, null);
                    }
                }

                // The master match is tried in a fixed order, and the first hit wins: UWP
                // GameInfo, then source plus SourceExId, then exact LaunchExe, then the helper's
                // launch-helper match, then a master LaunchHelper equal to this LaunchExe.
                var masterSignature = default(GameSignature);

                if (mglSignature == null)
                {
                    if (signature.SourceEx == GameSignature.GameSourceEx.UWP && !string.IsNullOrEmpty(signature.GameInfo))
                    {
                        // try to find legit name using GameInfo as this holds our original alignment with MGL
                        masterSignature = MasterGameListDictionary.Values
                            .FirstOrDefault(g => signature.GameInfo.Equals(g.GameInfo));
                    }

                    if (masterSignature == null)
                    {
                        // Source ids are compared only within the same SourceEx. A master entry
                        // with an empty SourceExId never matches, so blank ids cannot pair up by
                        // accident.
                        masterSignature = MasterGameListDictionary.Values
                            .FirstOrDefault(g =>
                                g.SourceEx == signature.SourceEx
                                && !string.IsNullOrEmpty(g.SourceExId)
                                && g.SourceExId.Equals(signature.SourceExId, StringComparison.CurrentCultureIgnoreCase));
                    }

                    if (masterSignature == null)
                    {
                        masterSignature = MasterGameListDictionary.Values
                            .FirstOrDefault(g => g.LaunchExe.Equals(signature.LaunchExe, StringComparison.CurrentCultureIgnoreCase));
                    }

                    if (!string.IsNullOrEmpty(fileName) && (masterSignature == null))
                    {
                        try
                        {
                            // FindLaunchHelperMatch gets a snapshot list of master entries. Any
                            // exception from it is logged and treated as no match, so the lookup
                            // continues to the next step.
                            this.storageLockMgl.EnterReadLock();

                            masterSignature = this.gameSignatureHelper.FindLaunchHelperMatch(
                                            signature,
                                            MasterGameListDictionary.Values.ToList());
                        }
                        catch (Exception ex)
                        {
                            this.logger?.Error($"Error finding Launch Helper match: {ex.Message}", ex);
                            masterSignature = null;
                        }
                        finally
                        {
                            if (this.storageLockMgl.IsReadLockHeld)
                            {
                                this.storageLockMgl.ExitReadLock();
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(fileName) && (masterSignature == null))
                    {
                        masterSignature = MasterGameListDictionary.Values
                            .FirstOrDefault(g => g.LaunchHelper.Equals(signature.LaunchExe, StringComparison.CurrentCultureIgnoreCase));
                    }
                }
                else
                {
                    masterSignature = mglSignature;
                }

                // Overwrite signature information with info in MGL
                if (masterSignature != null)
                {
                    LogMessage("GS_AddGame2UserGameList: Matched signature found in master list, assign render option");
                    // A master match supplies the game settings and also the system-level
                    // launch-helper fields. FixLaunchHelpers then adjusts the helper data on the
                    // signature.
                    signature.CopyGameSignatureSettings(masterSignature);

                    // Assign the system level settings from MGL
                    signature.LaunchHelper = masterSignature.LaunchHelper;
                    signature.LaunchHelperExcludables = masterSignature.LaunchHelperExcludables;
                    this.gameSignatureHelper.FixLaunchHelpers(signature);
                }
                else
                {
                    // Fuzzy matching for excluded game lists when added to detection lists
                    var exeFilename = string.Empty;
                    try
                    {
                        exeFilename = Path.GetFileName(signature.LaunchExe);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"GS_AddGame2UserGameList: Failed to get exeFilename ({signature.LaunchExe}) - {ex.Message}");
                        exeFilename = string.Empty;
                    }

                    // Suffix matching links a full path to a shorter master entry. For example,
                    // "C:\Games\Foo\bin\foo.exe" matches a master LaunchExe of "bin\foo.exe" by
                    // the first test. A master LaunchExe of "x\foo.exe" matches by the third test,
                    // since it ends with "foo.exe".
                    masterSignature = MasterGameListDictionary.Values.FirstOrDefault(g =>
                        (!string.IsNullOrEmpty(g.LaunchExe) && signature.LaunchExe.EndsWith(g.LaunchExe)) ||
                        (!string.IsNullOrEmpty(g.LaunchHelper) && signature.LaunchExe.EndsWith(g.LaunchHelper)) ||
                        (!string.IsNullOrEmpty(g.LaunchExe) && g.LaunchExe.EndsWith(exeFilename)));

                    if (masterSignature != null)
                    {
                        // A fuzzy match copies settings and default folders only. Unlike an exact
                        // match, it does not copy LaunchHelper or LaunchHelperExcludables.
                        signature.CopyGameSignatureSettings(masterSignature);

                        signature.DefaultFolderExe = masterSignature.DefaultFolderExe;
                        signature.DefaultFolderExe32 = masterSignature.DefaultFolderExe32;
                    }
                }

                // A game with no master entry of any kind starts with overlay defaults off. It
                // gets a display name if it lacks one and has its source updated. It then gets a
                // GUID computed by CreateEntryGuid.
                if (masterSignature == null)
                {
                    signature.OverlayDefault = GameSignature.OverlayDefaultSetting.FALSE;
                    signature.OverlayEnabled = "1";

                    if (string.IsNullOrEmpty(signature.DisplayName))
                    {
                        signature.DisplayName = this.GetCorrectDisplayName(signature);
                    }

                    this.manuallyAddedSourceManager.UpdateGameSource(signature);

                    // Steam and GOG GUIDs come from the platform id, so the same store game gets
                    // the same GUID on any path. Every other source hashes the display name
                    // instead.
                    if (signature.SourceEx == GameSignature.GameSourceEx.STEAM || signature.SourceEx == GameSignature.GameSourceEx.GOGGALAXY)
                    {
                        signature.EntryGUID = this.CreateEntryGuid(signature.SourceEx, signature.SourceExId);
                    }
                    else
                    {
                        signature.EntryGUID = this.CreateEntryGuid(signature.SourceEx, signature.DisplayName);
                    }
                }

                signature.MachineID = this.machineId;
                signature.DetectingMethod = detectMethod;
                // These identity fields are set on every successful path, including when the
                // signature was matched to the master list.
                signature.LastInteractTime = DateTime.Now;

                var iconFolder = GetIconFolder(safeUserId);
                // Icon extraction runs before the default folders are re-applied below, so it sees
                // the folders as they stood after the master-copy step.
                iconExtractorFacade.ExtractIconDisplayPath(signature, iconFolder);

                // this will override the default folder path
                if (masterSignature != null)
                {
                    signature.DefaultFolderExe = masterSignature.DefaultFolderExe;
                    signature.DefaultFolderExe32 = masterSignature.DefaultFolderExe32;

                    // FixLaunchExe runs after the master default folders are in place, and
                    // ExtractDefaultFolderExe then works from the resulting LaunchExe.
                    this.gameSignatureHelper.FixLaunchExe(signature);
                }

                this.gameSignatureHelper.ExtractDefaultFolderExe(signature, signature.LaunchExe);

                var gameInfo = new GameInfo(signature);
                // If settings already exist for this game, their EntryGUID replaces the
                // signature's GUID. A re-added game then keeps its earlier settings entry instead
                // of getting a new one.
                var settings = this.GetGameSettings(gameInfo, safeUserId);

                if (settings != null)
                {
                    signature.EntryGUID = settings.INFO_EntryGUID;
                }
                else
                {
                    var newSettings = new GameSettings(signature);
                    if (masterSignature != null)
                    {
                        // New settings turn the overlay on only when the master entry has
                        // OverlayEnabled "1" and OverlayDefault TRUE. Any other combination leaves
                        // it off.
                        newSettings.ATT_IsOverlayON = masterSignature.OverlayEnabled == "1"
                            && masterSignature.OverlayDefault == GameSignature.OverlayDefaultSetting.TRUE;
                    }
                    else
                    {
                        newSettings.ATT_IsHWBoostON = false;
                        newSettings.ATT_IsOverlayON = false;
                    }

                    newSettings.ATT_GameColor = this.ExtractBackgroundColor(signature.DisplayIconPath);

                    // A second lookup filters by EntryGUID. When any result is found, the per-app
                    // overlay flags of the first result are copied onto the new settings.
                    var tempSettings = GetGameSettings(gameInfo, safeUserId, (gs) =>
                    {
                        return gs.INFO_EntryGUID.Equals(signature.EntryGUID);
                    });
                    if (tempSettings != null && tempSettings.Any())
                    {
                        foreach (var connAppPair in tempSettings[0].ATT_PerAppIsOverlayON)
                        {
                            newSettings.SetIsOverlayOn(connAppPair.Key, connAppPair.Value);
                        }
                    }

                    try
                    {
                        // connectedApps is read under storageLockUserMapping. GetIsOverlayOn is
                        // called on the new settings once for each connected app. A failure here
                        // is logged and does not stop the add.
                        this.storageLockUserMapping.EnterReadLock();
                        foreach (var connectedApp in this.connectedApps)
                        {
                            newSettings.GetIsOverlayOn(connectedApp);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogMessage("AddGameToUserGameList: Exception setting per app overlay settings - {0}" + ex.Message);
                    }
                    finally
                    {
                        if (this.storageLockUserMapping.IsReadLockHeld)
                        {
                            this.storageLockUserMapping.ExitReadLock();
                        }
                    }

                    // The new settings are written with GameAttribute.ALL before the game itself
                    // is added to the list.
                    this.SetGameSettings(GameSignature.GameAttribute.ALL, newSettings, true, safeUserId, true);
                }

                if (signature.SourceEx == GameSignature.GameSourceEx.UWP)
                {
                    this.uwpHelper.GetUwpFullName(signature);
                }

                // This is checked again because the EntryGUID may have been replaced above and may
                // now name an internal game. The user and master locks are released first, since
                // the extended list takes the local write lock, which comes before them in order.
                if (this.internalGameSignatures.ContainsKey(signature.EntryGUID))
                {
                    this.storageLockMgl.ExitReadLock();
                    this.storageLockUgl.ExitWriteLock();
                    this.AddInternalGameToExtendedGameList(signature, userId);
                    return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_SUCCESS, signature);
                }

                // This final duplicate check uses the helper's exe/URL and launch-helper
                // comparisons, after LaunchExe and LaunchHelper may have been rewritten above. It
                // catches matches that the file-name checks could not see.
                if (gameList.Any(existingItem => gameSignatureHelper.IsLaunchExeOrUrlMatching(existingItem, signature) || gameSignatureHelper.IsLaunchExeMatchingOtherLaunchHelperExact(signature, existingItem)))
                {
                    this.LogMessage("GS_AddGame2UserGameList: GS_USER_LIST_ITEM_FOUND");
                    return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_USER_LIST_ITEM_FOUND, null);
                }

                if (localList.Any(existingItem => gameSignatureHelper.IsLaunchExeOrUrlMatching(existingItem, signature) || gameSignatureHelper.IsLaunchExeMatchingOtherLaunchHelperExact(signature, existingItem)))
                {
                    this.LogMessage("GS_AddGame2UserGameList: GS_LOCAL_LIST_ITEM_FOUND");
                    return new Tuple<GameScannerErrorCode, GameSignature>(GameScannerErrorCode.GS_LOCAL_LIST_ITEM_FOUND, null);
                }

                if (File.Exists(signature.LaunchExe))
                {
                    var fileVersion = FileVersionInfo.GetVersionInfo(signature.LaunchExe);

                    if (string.IsNullOrEmpty(signature.Version) && !string.IsNullOrEmpty(fileVersion.ProductVersion))
                    {
                        signature.Version = fileVersion.ProductVersion.Replace(",", ".").Replace(" ", "");
                    }
                }

                // The signature is added to the list object held in memory. An existing list is
                // already referenced by UserGameList, so only a list built here has to be stored.
                gameList.Add(signature);
                if (newList)
                {
                    this.UserGameList[safeUserId.ToLower()] = gameList;
                }
                var userGameListToSave = new GameSignatureList(safeUserId, gameList);

                var userGameListPath = this.GetUserGameListPath(safeUserId);
                this.GetUserGameListRigPath(safeUserId);

                try
                {
                    // The flag is set before serializing. The notification after the locks are
                    // released therefore runs whenever the in-memory list changed, even if writing
                    // the file then fails with GS_FAILED.
                    isXmlUpdated = true;

                    using (Aes aes = this.CreateAes())
                    {
                        // Each save uses a fresh Aes from CreateAes, which is disposed as soon as
                        // the encrypted XML has been written to the user list path.
                        this.serializers.CryptoXmlSerializer.Serialize(aes, userGameListToSave, userGameListPath);
                    }

                    this.LogMessage("AddGameToUserGameList: Game added to User's Game List..." + signature.DisplayName);
                }
                catch (Exception ex)
                {
                    this.LogMessage("AddGameToUserGameList: Failed to serialize game list - " + ex.Message);

                    gameScanReturnCode = GameScannerErrorCode.GS_FAILED;
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception becomes GS_FAILED. In that case the signature, not
                // null, is still returned with the code.
                this.LogMessage(string.Format("AddGameToUserGameList threw an exception: {0}", ex.Message));
                gameScanReturnCode = GameScannerErrorCode.GS_FAILED;
            }
            finally
            {
                // IsReadLockHeld and IsWriteLockHeld report only the current thread's locks. Locks
                // already released at the early exit or before the internal-game branch are
                // therefore not released twice.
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

            if (isXmlUpdated)
            {
                // Notification happens outside all locks, so listeners that read the lists do not
                // wait on this call.
                this.NotifyUserGameListXmlUpdated(gameList, safeUserId);
            }

            return new Tuple<GameScannerErrorCode, GameSignature>(gameScanReturnCode, signature);
        }

        /// <summary>
        /// Adds an internal game to the user's extended local list file, keyed by EntryGUID. The
        /// file is read, appended to and rewritten only when the GUID is not already present, so
        /// repeated calls add nothing. The game process manager list is refreshed afterwards even
        /// when nothing was added.
        /// </summary>
        private void AddInternalGameToExtendedGameList(GameSignature signature, string userId)
        {
            if (this.gameScannerState != null && this.gameScannerState.IsScanning)
            {
                this.LogMessage("GS_AddGame2UserGameList: GS_SCAN_IN_PROGRESS");
                return;
            }

            var safeUserId = this.GetSafeUserId(userId);

            try
            {
                // The local list write lock guards the whole read-modify-write of the extended
                // list file.
                this.storageLockLgl.EnterWriteLock();

                var extendedLocalGameList = this.GetExtendedLocalGameList(safeUserId);
                this.GetExtendedLocalGameListRig(safeUserId);

                GameSignatureList gameList;

                using (Aes aes = this.CreateAes())
                {
                    // A missing or unreadable file may come back as null. A new empty list for the
                    // user is created in that case, and again when its SignatureList is null.
                    gameList = this.serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(aes, extendedLocalGameList, false);
                }

                if (gameList == null)
                {
                    gameList = new GameSignatureList(safeUserId);
                }

                if (gameList.SignatureList == null)
                {
                    gameList.SignatureList = new List<GameSignature>();
                }

                if (!gameList.SignatureList.Any(g => g.EntryGUID.Equals(signature.EntryGUID)))
                {
                    gameList.SignatureList.Add(signature);

                    using (Aes aes = this.CreateAes())
                    {
                        this.serializers.CryptoXmlSerializer.Serialize(aes, gameList, extendedLocalGameList);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the caller cannot tell whether the game
                // was saved.
                this.LogMessage(string.Format("SaveExtendedLocalGameList threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (this.storageLockLgl.IsWriteLockHeld)
                {
                    this.storageLockLgl.ExitWriteLock();
                }
            }

            // The refresh runs after the write lock is released.
            this.gameProcessManager.RefreshGameList();
        }

        /// <summary>
        /// Turns an internet shortcut file into a store-specific add by reading its URL and picking
        /// a handler by URL prefix. It returns GS_SCAN_IN_PROGRESS during a scan. It returns
        /// GS_BAD_INFO when the file is missing, the URL is empty, or no known prefix matches.
        /// </summary>
        private GameScannerErrorCode AddUrlToUserGameList(string urlFilePath, string userId)
        {
            if (this.gameScannerState != null && this.gameScannerState.IsScanning)
            {
                this.LogMessage("AddSteamUrlToUserGameList: GS_SCAN_IN_PROGRESS");
                this.LogMessage($"AddSteamUrlToUserGameList: URL File Path - {urlFilePath ?? "Empty"}");
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            if (string.IsNullOrEmpty(urlFilePath) || !File.Exists(urlFilePath))
            {
                this.LogMessage($"AddSteamUrlToUserGameList: Bad URL File Path - {urlFilePath ?? "Empty"}");
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            var internetShortcut = this.steamDataDeserializers.InternetShortcutsDeserializer.Deserialize(urlFilePath);
            if (internetShortcut == null || string.IsNullOrEmpty(internetShortcut.Url))
            {
                this.LogMessage($"AddSteamUrlToUserGameList: Failed to deserialize URL file correctly - {urlFilePath}");
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Prefixes are tested in this order, ignoring case, and the first match decides which
            // handler receives the shortcut.
            if (internetShortcut.Url.StartsWith(SteamUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return this.DoAddSteamUrlToUserGameList(urlFilePath, userId, internetShortcut);
            }
            else if (internetShortcut.Url.StartsWith(UplayUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return this.DoAddUplayUrlToUserGameList(urlFilePath, userId, internetShortcut);
            }
            else if (internetShortcut.Url.StartsWith(EpicUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return this.DoAddEpicUrlToUserGameList(urlFilePath, userId, internetShortcut);
            }
            else if (internetShortcut.Url.StartsWith(BethesdaUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return this.DoAddBethesdaUrlToUserGameList(urlFilePath, userId, internetShortcut);
            }
            else if (internetShortcut.Url.StartsWith(TwitchUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                return this.DoAddTwitchUrlToUserGameList(urlFilePath, userId, internetShortcut);
            }

            this.LogMessage($"AddSteamUrlToUserGameList: URL was not formatted correctly correctly - {urlFilePath} - {internetShortcut.Url}");
            return GameScannerErrorCode.GS_BAD_INFO;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so 0x0A, 0xFF becomes "0AFF" and a 16-byte
        /// hash becomes 32 characters.
        /// </summary>
        private string ByteArrayToString(byte[] input)
        {
            var output = new StringBuilder(input.Length);
            foreach (var b in input)
            {
                output.Append(b.ToString("X2"));
            }

            return output.ToString();
        }

        /// <summary>
        /// Builds an AES instance with a 128-bit block and a 256-bit key. The key and IV come from
        /// the base64 fields key and iv. Callers own the result and dispose it after each use.
        /// </summary>
        private Aes CreateAes()
        {
            var aes = Aes.Create();

            aes.BlockSize = 128;
            aes.KeySize = 256;
            aes.Key = Convert.FromBase64String(key);
            aes.IV = Convert.FromBase64String(iv);

            return aes;
        }

        /// <summary>
        /// Derives a deterministic GUID from a source prefix and an id or title. The result is
        /// HMAC-MD5 of prefix plus text under a key chosen by source type. The 16-byte result gives
        /// 32 hex digits, which the Guid constructor accepts. For example, STEAM with "440" hashes
        /// "steam440" under HashKeyForTypePlatformId.
        /// </summary>
        protected virtual Guid CreateEntryGuid(GameSignature.GameSourceEx gameSource, string platformIdOrGameTitle)
        {
            // default
            if (string.IsNullOrEmpty(platformIdOrGameTitle))
            {
                // An empty id or title yields the all-zero GUID instead of a hash.
                return default(Guid);
            }

            var sourcePrefix = string.Empty;

            string hashKey;

            switch (gameSource)
            {
                case GameSignature.GameSourceEx.STEAM:
                    sourcePrefix = "steam";
                    hashKey = this.HashKeyForTypePlatformId;
                    break;
                case GameSignature.GameSourceEx.GOGGALAXY:
                    sourcePrefix = "gog";
                    hashKey = this.HashKeyForTypePlatformId;
                    break;
                // Title-based sources strip special characters first, so titles differing only in
                // punctuation give the same GUID. Steam and GOG ids are hashed as given.
                case GameSignature.GameSourceEx.UPLAY:
                    sourcePrefix = "uplay";
                    hashKey = this.HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;
                case GameSignature.GameSourceEx.ORIGIN:
                    sourcePrefix = "origin";
                    hashKey = this.HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;
                case GameSignature.GameSourceEx.UWP:
                    sourcePrefix = "uwp";
                    hashKey = this.HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;
                default:
                    sourcePrefix = "direct";
                    hashKey = this.HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;
            }

            var msg = sourcePrefix + platformIdOrGameTitle;
            // The message and the HMAC key are both turned into bytes with Encoding.Default. The
            // GUID therefore depends on that encoding for any non-ASCII title.
            var bytes = Encoding.Default.GetBytes(msg);

            var hmacKeyBytes = Encoding.Default.GetBytes(hashKey);

            string hash;

            using (var hmacmd5 = new HMACMD5(hmacKeyBytes))
            {
                var output = hmacmd5.ComputeHash(bytes);

                StringBuilder hexBuilder = new StringBuilder();
                foreach (Byte b in output)
                {
                    hexBuilder.Append(b.ToString("X2"));
                }

                hash = hexBuilder.ToString();
            }

            return new Guid(hash);
        }

        /// <summary>
        /// Hashes the text with BouncyCastle's MD5 and returns 32 uppercase hex digits.
        /// Encoding.ASCII turns any non-ASCII character into '?' before hashing.
        /// </summary>
        private string CreateHashValue(string source)
        {
            var sourceBytes = Encoding.ASCII.GetBytes(source);

            var messageDigest = new MD5Digest();

            messageDigest.BlockUpdate(sourceBytes, 0, sourceBytes.Length);
            var hashedOutput = new byte[messageDigest.GetDigestSize()];
            messageDigest.DoFinal(hashedOutput, 0);

            return this.ByteArrayToString(hashedOutput);
        }

        /// <summary>
        /// Builds a machine identifier by hashing the machine name together with the Windows
        /// ProductId registry value. If the value cannot be read, the fixed marker
        /// "Value_Not_Found" is hashed in its place, so the id stays stable on that machine.
        /// </summary>
        private string CreateMachineId()
        {
            string productId;
            try
            {
                productId = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductId", "Value_Not_Found");
            }
            catch (Exception)
            {
                productId = "Value_Not_Found";
            }

            return this.CreateHashValue(Environment.MachineName + productId);
        }
    }
}
