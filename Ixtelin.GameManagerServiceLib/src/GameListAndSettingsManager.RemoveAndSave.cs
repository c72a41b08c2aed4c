/*
 * Removes games from a user's local and user game lists and their stored settings, and saves the
 * lists and the per-user settings cache to encrypted files. Each list kind has its own
 * reader-writer lock (Lgl, Ugl, Gsl). Every change holds that lock while it edits the in-memory
 * list and writes the file. Change notifications and game-list refreshes run only after the lock
 * is released. The removals refuse to run while a scanner state reports a scan in progress, and
 * user ids always pass through GetSafeUserId first. Initialize sets the machine id, last user and
 * data folder that the path helpers rely on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        /// <summary>
        /// Returns the first existing file among the launch helper components, or null when none
        /// exists. Components listed in LaunchHelperExcludables are tried last rather than dropped.
        /// For example, with components A and B where A is excludable, B is checked before A, and A
        /// is returned only if B does not exist.
        /// </summary>
        public string GetGameLaunchPath(GameSignature gameSignature, string userId)
        {
            // The set matches names case-insensitively, so excludable entries need not match the
            // launch helper components in case.
            var lowPriorityLaunchers = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            if (!string.IsNullOrEmpty(gameSignature.LaunchHelperExcludables))
                foreach (var component in gameSignatureHelper.GetComponents(gameSignature.LaunchHelperExcludables))
                    lowPriorityLaunchers.Add(component);

            // OrderBy on a bool puts false (not excludable) before true, and its stable sort keeps
            // the original order within each group.
            return gameSignatureHelper.GetComponents(gameSignature.LaunchHelper)
                                     .OrderBy(s => lowPriorityLaunchers.Contains(s))
                                     .FirstOrDefault(File.Exists);
        }

        public void Initialize()
        {
            // Logs the bitness of the operating system.
            LogMessage(Environment.Is64BitOperatingSystem ? "64bit machine" : "32bit machine");

            // The machine id is logged next and so must be created before the log line.
            machineId = CreateMachineId();

            LogMessage($"MID = {machineId}");

            try
            {
                // The last user id is read from the GMS JSON info; any failure to read it is
                // logged as a warning and leaves lastUserId null.
                lastUserId = JsonHelper.getGmsJsonInfo("LastUserID");
                logger.DebugFormat("Last user ID for GMS3 in registry: {0}", lastUserId);
            }
            catch (Exception e)
            {
                lastUserId = null;
                logger.Warn("Exception retrieving last user ID for GMS3", e);
            }

            //If we have previously saved LastUserID, set the data folder to be the <lastId> subfolder of the base data folder.
            if (!string.IsNullOrEmpty(lastUserId))
            {
                // Assigns the stored last user id to the empty-string id before the data folder is
                // chosen.
                ConfigSetUniqueUserId(string.Empty, lastUserId);

                // Per-user data lives in a subfolder named after the user id; with no stored id
                // the base folder itself is used.
                lastUserDataFolder = Path.Combine(baseDataFolder, lastUserId);
            }
            else lastUserDataFolder = baseDataFolder;

            // Both file creation and file modification are handled by OnMglFileChanged;
            // subdirectories are not watched.
            masterGameListFileSystemWatcher = new FileSystemWatcher();

            masterGameListFileSystemWatcher.Created += OnMglFileChanged;
            masterGameListFileSystemWatcher.Changed += OnMglFileChanged;
            masterGameListFileSystemWatcher.NotifyFilter = NotifyFilters.FileName
                                                           | NotifyFilters.DirectoryName
                                                           | NotifyFilters.LastWrite;

            masterGameListFileSystemWatcher.IncludeSubdirectories = false;
        }

        public void LoadGameSettingsCache(string userId)
        {
            // The settings cache is keyed by the safe id exactly as returned, without the
            // lower-casing that the game list dictionaries use.
            var actualUserId = GetSafeUserId(userId);
            string gameSettingsListPath = null;

            try
            {
                // Only a read lock is taken because the file is only read here; the cache entry is
                // replaced while this lock is held.
                storageLockGsl.EnterReadLock();

                gameSettingsListPath = GetGameSettingsListPath(actualUserId);
                GameSettingsList gameSettingsList;

                if (File.Exists(gameSettingsListPath))
                {
                    using (var aes = CreateAes())
                    {
                        // Settings are stored encrypted with the key from CreateAes; the AES
                        // object is disposed right after deserializing.
                        gameSettingsList = serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, gameSettingsListPath, false);
                    }
                    // A deserialized list may lack its SettingsList; it is replaced with an empty
                    // list so later lookups and grouping can enumerate it.
                    if (gameSettingsList.SettingsList == null)
                        gameSettingsList.SettingsList = new List<GameSettings>();
                }
                else
                    gameSettingsList = new GameSettingsList(actualUserId);
                

                gameSettingsListCache[actualUserId] = gameSettingsList;
            }
            catch (Exception ex)
            {
                // When no settings file exists, the user gets an empty settings list instead of an
                // error. An existing file that can't be read is not replaced by an empty list, so
                // a later SaveGameSettingsCache does not write an empty list over it.
                if (gameSettingsListPath == null || !File.Exists(gameSettingsListPath))
                    gameSettingsListCache[actualUserId] = new GameSettingsList(actualUserId);
                // The failure is only logged; callers get no error value from this method.
                LogMessage($@"LoadGameSettingsCache threw an exception: {ex.Message}");
            }
            finally
            {
                // The read lock is released only if it was taken, since EnterReadLock itself may
                // be the call that threw.
                if (storageLockGsl.IsReadLockHeld)
                    storageLockGsl.ExitReadLock();
            }
        }

        public GameScannerErrorCode RemoveGameInLocalGameList(GameSignature signature, string userId)
        {
            // A null signature is rejected with GS_BAD_INFO before any lock is taken.
            if (signature == null)
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Removal is refused while a scan runs; with no scanner state set, there is no such
            // check.
            if (gameScannerState != null && gameScannerState.IsScanning)
            {
                LogMessage(@"RemoveGameInLocalGameList: GS_SCAN_IN_PROGRESS - " + signature.DisplayName);
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            var actualUserId = GetSafeUserId(userId);
            GameScannerErrorCode result;
            List<GameSignature> newLGL = null;
            var rigBroadcast = false;

            try
            {
                // The local game list write lock stays held through the file write and the
                // settings removal, so RemoveGameSettings takes the Gsl lock while Lgl is still
                // held.
                storageLockLgl.EnterWriteLock();

                // Local game lists are keyed by the lower-cased user id. A missing key gives
                // GS_LOCAL_LIST_NOT_FOUND; a missing game within an existing list gives
                // GS_LOCAL_LIST_ITEM_NOT_FOUND.
                if (localGameLists.TryGetValue(actualUserId.ToLower(), out newLGL))
                {
                    // A null entry is replaced by an empty local list that is not stored back, so
                    // the lookup below simply finds nothing.
                    if (newLGL == null)
                        newLGL = new List<GameSignature>();
                    // Games are matched only by EntryGUID; other fields of the passed signature
                    // are not compared.
                    var rigGsig = newLGL.FirstOrDefault(s => s.EntryGUID.Equals(signature.EntryGUID));

                    if (rigGsig != null)
                    {
                        // remove game from local list
                        newLGL.Remove(rigGsig);
                        // The list taken from the dictionary is edited in place, so the cached
                        // list and the saved file both lose the game.
                        var gameSignatureList = new GameSignatureList(actualUserId, newLGL);
                        var path = GetLocalGameListPath(actualUserId);
                        var rigLocalGameListPath = GetLocalGameListRigPath(actualUserId);
                        using (var aes = CreateAes())
                        {
                            serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, path);
                        }

                        LogMessage(@"RemoveGameInLocalGameList: Game is removed from Local Game List..." + signature.DisplayName);

                        var gameInfo = new GameInfo(rigGsig);
                        // Also deletes the game's stored settings; the result of that call does
                        // not change this method's result.
                        RemoveGameSettings(gameInfo, actualUserId);

                        result = GameScannerErrorCode.GS_SUCCESS;
                        // The flag delays the notification until the write lock has been released
                        // below.
                        rigBroadcast = true;

                        // rebuild games
                        gameProcessManager.RefreshGameList();
                    }
                    else
                    {
                        // no such game
                        LogMessage(
                            @"RemoveGameInLocalGameList: Failed to remove a game from the Local Game List" + signature.DisplayName);
                        result = GameScannerErrorCode.GS_LOCAL_LIST_ITEM_NOT_FOUND;
                    }
                }
                else
                {
                    // no such game
                    LogMessage(@"RemoveGameInLocalGameList: Failed to remove a game from the Local Game List" + signature.DisplayName);
                    result = GameScannerErrorCode.GS_LOCAL_LIST_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                // Any exception gives GS_FAILED. If it happened after the file write, the
                // in-memory removal is not undone.
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(@"RemoveGameInLocalGameList threw an exception: " + ex.Message);
            }
            finally
            {
                if (storageLockLgl.IsWriteLockHeld)
                    storageLockLgl.ExitWriteLock();
            }

            // The notification runs outside the lock and only after a successful removal; it
            // passes the edited list.
            if (rigBroadcast)
                NotifyLocalGameListXmlUpdated(newLGL);

            return result;
        }

        public GameScannerErrorCode RemoveGameInUserGameList(GameSignature signature, string userId)
        {
            if (signature == null)
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // As for the local list, removal is refused during a scan.
            if (gameScannerState != null && gameScannerState.IsScanning)
            {
                LogMessage("RemoveGameInUserGameList: GS_SCAN_IN_PROGRESS - " + signature.DisplayName);
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            var actualUserId = GetSafeUserId(userId);
            GameScannerErrorCode result;
            List<GameSignature> newUgl = null;
            var rigBroadcast = false;

            try
            {
                storageLockUgl.EnterWriteLock();

                // User game lists also use the lower-cased id as key; a missing list or a missing
                // game gives a distinct error code.
                if (UserGameList.TryGetValue(actualUserId.ToLower(), out newUgl))
                {
                    if (newUgl == null)
                        newUgl = new List<GameSignature>();
                    var rigGsig = newUgl.FirstOrDefault(s => s.EntryGUID.Equals(signature.EntryGUID));
                    if (rigGsig != null)
                    {
                        // Removal mutates the cached user list in place before both files are
                        // written.
                        newUgl.Remove(rigGsig);
                        var gameSignatureList = new GameSignatureList(actualUserId, newUgl);
                        var path = GetUserGameListPath(actualUserId);
                        var rigUserGameListPath = GetUserGameListRigPath(actualUserId);
                        using (var aes = CreateAes())
                        {
                            // The user list is written twice: encrypted to the main path and as
                            // plain XML to the rig path.
                            serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, path);
                        }
                        serializers.XmlSerializer.Serialize(gameSignatureList, rigUserGameListPath);

                        LogMessage(@"RemoveGameInUserGameList: Game is removed from User's Game List..." + signature.DisplayName);

                        var gameInfo = new GameInfo(rigGsig);

                        // Removing the game also removes its settings, taking the Gsl lock while
                        // Ugl is held.
                        RemoveGameSettings(gameInfo, actualUserId);

                        rigBroadcast = true;
                        result = GameScannerErrorCode.GS_SUCCESS;
                    }
                    else
                    {
                        // no such game
                        LogMessage(@"RemoveGameInUserGameList: Failed to remove a game from the User's Game List" + signature.DisplayName);
                        result = GameScannerErrorCode.GS_USER_LIST_ITEM_NOT_FOUND;
                    }
                }
                else
                {
                    // no such game
                    LogMessage(@"RemoveGameInUserGameList: Failed to remove a game from User's Game List" + signature.DisplayName);
                    result = GameScannerErrorCode.GS_USER_LIST_NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(@"RemoveGameInUserGameList threw an exception: " + ex.Message);
            }
            finally
            {
                if (storageLockUgl.IsWriteLockHeld)
                    storageLockUgl.ExitWriteLock();
            }

            // The user list notification runs after the lock is released, with the same safe user
            // id.
            if (rigBroadcast)
                NotifyUserGameListXmlUpdated(newUgl, actualUserId);

            return result;
        }

        public GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo, string userId)
        {
            // Default matching uses GameSettings.IsMatch against the given game.
            return RemoveGameSettings(gameInfo, userId, gs => gs.IsMatch(gameInfo));
        }

        /// <summary>
        /// Removes only the first settings entry that matchFunc accepts, so duplicate matches need
        /// repeated calls. Works on the settings file on disk rather than on the cache.
        /// </summary>
        public GameScannerErrorCode RemoveGameSettings(GameInfo gameInfo, string userId, Func<GameSettings, bool> matchFunc)
        {
            if (gameInfo.IsNullOrEmptyInfo())
            {
                // Null or empty game info gives GS_BAD_INFO and does no file access.
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            var actualUserId = GetSafeUserId(userId);
            var gameSettingsListPath = GetGameSettingsListPath(actualUserId);
            var rigGameSettingsListPath = GetGameSettingsListRigPath(actualUserId);

            // The result stays GS_FAILED when the file does not exist or nothing matches, and also
            // when an exception occurs.
            var result = GameScannerErrorCode.GS_FAILED;
            var rigBroadcast = false;
            try
            {
                storageLockGsl.EnterWriteLock();
                GameSettingsList gameSettingsList;

                // With no settings file, there is nothing to remove; the method returns GS_FAILED
                // without writing anything.
                if (File.Exists(gameSettingsListPath))
                {
                    using (var aes = CreateAes())
                    {
                        gameSettingsList = serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, gameSettingsListPath, false);
                    }
                }
                else
                    gameSettingsList = null;

                if (gameSettingsList != null)
                {
                    var gameSettings = gameSettingsList.SettingsList.FirstOrDefault(matchFunc);
                    if (gameSettings != null)
                    {
                        gameSettingsList.SettingsList.Remove(gameSettings);
                        using (var aes = CreateAes())
                        {
                            // The whole list, minus the removed entry, is written back encrypted
                            // over the same file.
                            serializers.CryptoXmlSerializer.Serialize(aes, gameSettingsList, gameSettingsListPath);
                        }
                        rigBroadcast = true;
                        result = GameScannerErrorCode.GS_SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(string.Format("RemoveGameSettings threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (storageLockGsl.IsWriteLockHeld)
                    storageLockGsl.ExitWriteLock();
            }

            // The settings notification passes null for the list and runs only after a successful
            // removal, outside the lock.
            if (rigBroadcast)
                NotifyGameSettingsUpdated(null, actualUserId);

            return result;
        }

        public GameScannerErrorCode RemoveGameSettingsFromCache(GameInfo gameInfo, string userId)
        {
            // Uses the same default IsMatch rule as RemoveGameSettings.
            return RemoveGameSettingsFromCache(gameInfo, userId, gs => gs.IsMatch(gameInfo));
        }

        /// <summary>
        /// Removes the first matching entry from the in-memory cache only. Nothing is written or
        /// broadcast, so the change persists only when SaveGameSettingsCache runs later.
        /// </summary>
        public GameScannerErrorCode RemoveGameSettingsFromCache(GameInfo gameInfo, string userId, Func<GameSettings, bool> matchFunc)
        {
            if (gameInfo.IsNullOrEmptyInfo())
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            var actualUserId = GetSafeUserId(userId);

            var result = GameScannerErrorCode.GS_FAILED;
            try
            {
                storageLockGsl.EnterWriteLock();
                GameSettingsList gameSettingsList;

                // A missing or null cache entry leaves the result at GS_FAILED.
                if (gameSettingsListCache.TryGetValue(actualUserId, out gameSettingsList) && gameSettingsList != null)
                {
                    var gameSettings = gameSettingsList.SettingsList.FirstOrDefault(matchFunc);
                    if (gameSettings != null)
                    {
                        // The write lock guards this in-place edit of the shared cached list.
                        gameSettingsList.SettingsList.Remove(gameSettings);
                        result = GameScannerErrorCode.GS_SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(string.Format("RemoveGameSettingsFromCache threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (storageLockGsl.IsWriteLockHeld)
                    storageLockGsl.ExitWriteLock();
            }

            return result;
        }

        /// <summary>
        /// Writes the user's local game list plus internalGamesList to the extended list file, and
        /// then refreshes the game list. The cached local list itself is left unchanged.
        /// </summary>
        public GameScannerErrorCode SaveExtendedLocalGameList(string userId, List<GameSignature> internalGamesList)
        {
            var actualUserId = GetSafeUserId(userId);
            var result = GameScannerErrorCode.GS_SUCCESS;
            List<GameSignature> lgl = null;
            // Stays null if an exception occurs before the path is resolved; that null later
            // prevents the refresh.
            string rigLocalGameListPath = null;

            try
            {
                storageLockLgl.EnterWriteLock();

                var gameSignatureList = new GameSignatureList(actualUserId);

                rigLocalGameListPath = GetExtendedLocalGameList(actualUserId);

                var rigLocalGameListPathRig = GetExtendedLocalGameListRig(actualUserId);

                // A missing or null local list counts as empty and, unlike in SaveLocalGameList,
                // is not stored in the dictionary.
                if (!localGameLists.TryGetValue(actualUserId.ToLower(), out lgl))
                {
                    lgl = new List<GameSignature>();
                }
                if (lgl == null)
                {
                    lgl = new List<GameSignature>();
                }
                
                //add internal games to LGL

                gameSignatureList.SignatureList = new List<GameSignature>(lgl);
                // A new list copies the cached entries so that appending the internal games does
                // not alter the cached local list. AddRange throws on a null internalGamesList,
                // which leads to GS_FAILED.
                gameSignatureList.SignatureList.AddRange(internalGamesList);

                using (var aes = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, rigLocalGameListPath);
                }
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(@"SaveExtendedLocalGameList threw an exception: " + ex.Message);
            }
            finally
            {
                if (storageLockLgl.IsWriteLockHeld)
                    storageLockLgl.ExitWriteLock();
            }

            // The refresh depends only on the extended path having been resolved, not on the
            // result, and runs after the lock is released.
            if (!string.IsNullOrEmpty(rigLocalGameListPath))
                gameProcessManager.RefreshGameList();

            return result;
        }

        /// <summary>
        /// Writes the cached settings for the user to the encrypted settings file, first aligning
        /// overlay flags among duplicates. When no cache entry exists, nothing is written.
        /// </summary>
        public void SaveGameSettingsCache(string userId)
        {
            var actualUserId = GetSafeUserId(userId);

            try
            {
                storageLockGsl.EnterWriteLock();
                GameSettingsList gameSettingsList;

                // Settings entries with an empty launch exe are never grouped. Groups are built
                // case-insensitively by launch exe and only groups of two or more are handled. For
                // example, entries for "C:\\G\\Run.exe" and "c:\\g\\run.exe" form one group.
                if (gameSettingsListCache.TryGetValue(actualUserId, out gameSettingsList))
                {
                    var gameSettingsListPath = GetGameSettingsListPath(actualUserId);
                    // Settings that share a launch exe take the overlay flags of the one found in the
                    // master game list, or else of the first one.

                    foreach (var duplicates in gameSettingsList.SettingsList
                                                               .Where(g => !string.IsNullOrEmpty(g.INFO_LaunchExe))
                                                               .GroupBy(g => g.INFO_LaunchExe,
                                                                        StringComparer.CurrentCultureIgnoreCase)
                                                               .Where(gr => gr.Count() > 1)
                                                               .ToList())
                    {
                        // The group is materialised once so that the source can be looked up by
                        // index.
                        var duplicateList = duplicates.ToList();
                        // The source is the first entry whose EntryGUID is a key of
                        // MasterGameListDictionary, falling back to the first entry of the group.
                        var perAppSources = duplicateList.FirstOrDefault(g => MasterGameListDictionary.ContainsKey(g.INFO_EntryGUID) 
                                                                           ) ?? duplicateList[0];

                        var perAppDictionary = perAppSources.ATT_PerAppIsOverlayON;

                        foreach (var duplicate in duplicates)
                        {
                            // Only the apps present in the source's per-app dictionary are copied;
                            // other apps' flags on the duplicates are left as they are. The source
                            // itself is visited too, but its values already match.
                            foreach (var kvp in perAppDictionary)
                            {
                                if (duplicate.GetIsOverlayOn(kvp.Key) != kvp.Value)
                                {
                                    duplicate.SetIsOverlayOn(kvp.Key, kvp.Value);
                                }
                            }
                        }
                    }

                    using (var aes = CreateAes())
                    {
                        serializers.CryptoXmlSerializer.Serialize(aes, gameSettingsList, gameSettingsListPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the method has no return value.
                LogMessage(string.Format("SaveGameSettingsCache threw an exception: {0}", ex.Message));
            }
            finally
            {
                if (storageLockGsl.IsWriteLockHeld)
                    storageLockGsl.ExitWriteLock();
            }
        }

        public GameScannerErrorCode SaveLocalGameList(string userId)
        {
            // With a null internal list, the extended list is rebuilt by UpdateExtendedGameList
            // instead of SaveExtendedLocalGameList.
            return SaveLocalGameList(userId, null);
        }

        /// <summary>
        /// Writes the cached local list to its encrypted file. After releasing the lock, it updates
        /// the extended list and notifies listeners with the cached list.
        /// </summary>
        public GameScannerErrorCode SaveLocalGameList(string userId, List<GameSignature> internalGamesList)
        {
            var actualUserId = GetSafeUserId(userId);
            var result = GameScannerErrorCode.GS_SUCCESS;
            List<GameSignature> lgl = null;

            try
            {
                storageLockLgl.EnterWriteLock();

                var gameSignatureList = new GameSignatureList(actualUserId);

                var path = GetLocalGameListPath(actualUserId);

                var rigLocalGameListPath = GetLocalGameListRigPath(actualUserId);

                // A missing or null entry is replaced by an empty list stored back under the
                // lower-cased id, so later readers share that same instance.
                if (!localGameLists.TryGetValue(actualUserId.ToLower(), out lgl))
                {
                    lgl = new List<GameSignature>();
                    localGameLists[actualUserId.ToLower()] = lgl;
                }
                if (lgl == null)
                {
                    lgl = new List<GameSignature>();
                    localGameLists[actualUserId.ToLower()] = lgl;
                }

                

                // The cached list instance is serialized directly, with no copy.
                gameSignatureList.SignatureList = lgl;

                using (var aes = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, path);
                }
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(@"SaveLocalGameList threw an exception: " + ex.Message);
            }
            finally
            {
                if (storageLockLgl.IsWriteLockHeld)
                    storageLockLgl.ExitWriteLock();
            }

            // Both extended-list paths run after the write lock is released.
            // SaveExtendedLocalGameList takes the same lock again itself.
            if (internalGamesList == null)
            {
                UpdateExtendedGameList(actualUserId);
            }
            else
            {
                SaveExtendedLocalGameList(actualUserId, internalGamesList);
            }

            // The notification runs whatever the result; if an exception came before the lookup,
            // lgl is still null here.
            NotifyLocalGameListXmlUpdated(lgl);

            return result;
        }

        /// <summary>
        /// Writes the cached user game list to an encrypted file and a plain XML copy, then
        /// notifies listeners and refreshes the game list.
        /// </summary>
        public GameScannerErrorCode SaveUserGameList(string userId)
        {
            var actualUserId = GetSafeUserId(userId);
            var result = GameScannerErrorCode.GS_SUCCESS;
            List<GameSignature> ugl = null;

            try
            {
                storageLockUgl.EnterWriteLock();

                var gameSignatureList = new GameSignatureList(actualUserId);
                var path = GetUserGameListPath(actualUserId);
                var rigUserGameListPath = GetUserGameListRigPath(actualUserId);

                // A missing or null list is saved as empty but is not added to UserGameList.
                if (!UserGameList.TryGetValue(actualUserId.ToLower(), out ugl))
                {
                    ugl = new List<GameSignature>();
                }
                if (ugl == null)
                {
                    ugl = new List<GameSignature>();
                }

                gameSignatureList.SignatureList = ugl;
                using (var aes = CreateAes())
                {
                    serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, path);
                }

                // The plain XML copy at the rig path holds the same list as the encrypted file.
                serializers.XmlSerializer.Serialize(gameSignatureList, rigUserGameListPath);
            }
            catch (Exception ex)
            {
                result = GameScannerErrorCode.GS_FAILED;
                LogMessage(@"SaveUserGameList threw an exception: " + ex.Message);
            }
            finally
            {
                if (storageLockUgl.IsWriteLockHeld)
                    storageLockUgl.ExitWriteLock();
            }

            // The notification and the refresh run after the lock is released, whatever the
            // result. The notification receives the userId as passed in rather than the safe id.
            NotifyUserGameListXmlUpdated(ugl, userId);

            // update games
            gameProcessManager.RefreshGameList();

            return result;
        }

        public GameScannerErrorCode SetAlias(GameInfo gameInfo, string alias, string userId)
        {
            // Edits the existing settings for the game, or starts new settings built from gameInfo
            // when none exist.
            var gameSettings = GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);

            gameSettings.ATT_DisplayAlias = alias;
            // The attribute tag tells SetGameSettings which field changed; the flags and the user
            // id are passed through.
            return SetGameSettings(GameSignature.GameAttribute.ALIAS, gameSettings, true, userId, true);
        }

        public GameScannerErrorCode SetFavoriteState(GameInfo gameInfo, bool newState, string userId)
        {
            // Existing settings are reused so the other attributes are kept when only the favorite
            // flag changes.
            var gameSettings = GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);

            gameSettings.ATT_IsFavorite = newState;
            return SetGameSettings(GameSignature.GameAttribute.FAVORITE_STATE, gameSettings, true, userId, true);
        }

        public GameScannerErrorCode SetGameColor(GameInfo gameInfo, string gameColor, string userId)
        {
            Color? color;
            try
            {
                // ColorConverter accepts forms such as a named color ("Red") or hex ("#FF0000");
                // text it cannot parse throws and is treated as no color.
                color = (Color?) new ColorConverter().ConvertFromString(gameColor);
            }
            catch (Exception ex)
            {
                LogMessage(string.Format(@"Error converting string ""{0}"" to color: {1}", gameColor, ex.Message));
                color = null;
            }

            // An unparsable color gives GS_BAD_INFO before any settings are read or written.
            if (color == null)
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            var gameSettings = GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);

            // The original string is stored, not the parsed Color, so the text is saved exactly as
            // given.
            gameSettings.ATT_GameColor = gameColor;
            return SetGameSettings(GameSignature.GameAttribute.GAME_COLOR, gameSettings, true, userId, true);
        }

        public void SetGameScannerState(IGameScannerState state)
        {
            // The removal methods check this state for a running scan; passing null turns that
            // check off.
            gameScannerState = state;
        }
    }
}
