/*
 * Helper part of the game list manager. It gathers every filename that could belong to a known
 * game and matches running processes against that set. Once per user it moves plain-text XML lists
 * into encrypted copies, and it reloads and rescans when the master list file changes. It also
 * loads the blacklist and GUID caches, removes duplicate history entries, upgrades saved lists
 * from master entries, and handles macOS process names and folder setup. The list-handling methods
 * each take that list's ReaderWriterLockSlim, work, and release it in finally only when it is
 * actually held.
 */
using System;
using System.Timers;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;

using Microsoft.Win32;
using Newtonsoft.Json;
using File = System.IO.File;

using log4net;
using log4net.Core;
using log4net.Appender;
using log4net.Layout;
using log4net.Config;

using SteamKit2;
using ValveKeyValue;

using Ixtelin.GameScannerCommon;

using ProtoBuf;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
	{
        private static readonly string BethesdaUrlPrefix = "bethesdanet://run/";
        private static readonly string CommonInstallDir = "common";
        private static readonly string DefaultGameColor = "Black";
        /// <summary>
        /// Read once, when the type is first used, from the profile folder of the user running the
        /// process; it is not readonly, so it can be reassigned.
        /// </summary>
        private static string defaultUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        private static readonly string EpicUrlPrefix = @"com.epicgames.launcher://apps/";
        private static readonly string iv = "k1f8Nyb7TIGPYPx+SM8CFg==";
        private static readonly string key = "GcF/QhYmUFp807k/pCiwZ9Ab7c9DRQexFvOdh/BXer4=";
        private static Guid leagueOfLegendsEntryGuid = Guid.Parse ("28BA5B27-1D1A-41F7-B532-019EC04B78BC");
        private static readonly string SteamAppsFolder = "steamapps";
        private static readonly string SteamUrlPrefix = @"steam://rungameid/";
        private static readonly string TwitchUrlPrefix = @"twitch://fuel-launch/";
        /// <summary>
        /// Matches a run of digits with a slash on each side, such as "/4521/" inside a longer path
        /// or URL.
        /// </summary>
        private static readonly Regex UplayIdRegEx = new Regex("/[0-9]+/");
        private static readonly string UplayUrlPrefix = @"uplay://launch/";

        // Returns a list of file paths and PIDs for currently running processes.
        // Compares every single process file path on the machine against all possible
        // file paths we can get from the MGL and the logged-in user's local game list.
        // This data is used to detect currently running games on the machine.
        List<Tuple<string, int>> GetRunningProcesses(string userId)
        {
            // Resolves an empty id to the last non-empty id seen; a non-empty id also becomes the
            // new lastUserId, so even this lookup changes shared state.
            var safeUserId = GetSafeUserId(userId);
            var runningProcesses = new List<Tuple<string, int>>();

            // Case-insensitive, so "Game.exe" from the master list and "game.exe" from a user list
            // are stored as one entry.
            var possibleGameFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The master list lock is taken and released on its own, before the local and user
                // list locks, so this method never holds all three at once.
                storageLockMgl.EnterReadLock();
                foreach (var signature in MasterGameListDictionary.Values)
                {
                    foreach (var filename in gameSignatureHelper.GetAllPossibleFilenames(signature)) {
                        possibleGameFilenames.Add(filename);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Error("Error getting running processes: " + ex.Message, ex);
            }
            finally
            {
                // The held check stops ExitReadLock from throwing when EnterReadLock itself
                // failed, which would otherwise hide the first error.
                if (storageLockMgl.IsReadLockHeld)
                {
                    storageLockMgl.ExitReadLock();
                }
            }

            try
            {
                // The local list lock is entered before the user list lock; if the second enter
                // throws, the finally still releases the first because of its held check.
                storageLockLgl.EnterReadLock();
                storageLockUgl.EnterReadLock();

                // Both dictionaries are keyed by the lowercased id. A missing entry or a null list
                // becomes an empty list, so the loops below simply do nothing.
                if (!localGameLists.TryGetValue(safeUserId.ToLower(), out var currentLocalGameList)) {
                    currentLocalGameList = new List<GameSignature>();
                }

                if (currentLocalGameList == null) {
                    currentLocalGameList = new List<GameSignature>();
                }

                if (!UserGameList.TryGetValue(safeUserId.ToLower(), out var currentUserGameList)) {
                    currentUserGameList = new List<GameSignature>();
                }

                if (currentUserGameList == null) {
                    currentUserGameList = new List<GameSignature>();
                }

                foreach (var signature in currentLocalGameList) {
                    foreach (var filename in gameSignatureHelper.GetAllPossibleFilenames(signature)) {
                        possibleGameFilenames.Add(filename);
                    }
                }

                foreach (var signature in currentUserGameList) {
                    foreach (var filename in gameSignatureHelper.GetAllPossibleFilenames(signature)) {
                        possibleGameFilenames.Add(filename);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage($"Getting processes threw an exception: {e.Message}");
            }
            finally
            {
                if (storageLockLgl.IsReadLockHeld)
                {
                    storageLockLgl.ExitReadLock();
                }
                if (storageLockUgl.IsReadLockHeld) {
                    storageLockUgl.ExitReadLock();
                }
            }

            // Each process on the machine is checked against the gathered names. If a lock step
            // failed above, the set holds only the names collected before the exception, and the
            // scan still runs with them.
            foreach (var p in Process.GetProcesses()) {
                var path = GetProcessPath(p, possibleGameFilenames, true);
                // A path already recorded is skipped, so two instances of the same executable give
                // one tuple, holding the PID of whichever process was enumerated first.
                if (!String.IsNullOrEmpty(path) && !runningProcesses.Exists(p => p.Item1 == path))
                {
                    runningProcesses.Add(new Tuple<string, int>(path, p.Id));
                }
            }
            return runningProcesses;
        }

        /// <summary>
        /// Returns the given id, or the last remembered one when the argument is null or empty.
        /// Example: a call with "u1" followed by a call with null returns "u1" both times. When no
        /// id has been seen yet, the result is the empty string passed through FixPathTraversal.
        /// </summary>
        public string GetSafeUserId(string userId)
        {
            string safeUserId;
            if (String.IsNullOrEmpty(userId))
            {
                if (String.IsNullOrEmpty(lastUserId))
                {
                    safeUserId = string.Empty;
                }
                else
                {
                    safeUserId = lastUserId;
                }
            }
            else
            {
                safeUserId = userId;
                lastUserId = userId;
            }

            return safeUserId.FixPathTraversal();
        }

        private string GetUserGameListPath(string userId)
        {
            // The file name contains machineId, so lists written by different machines into the
            // same user folder do not overwrite each other.
            return Path.Combine(GetUserFolder(userId), string.Format("UserGameListEnc_{0}.xml", machineId));
        }

        private string GetUserGameListRigPath(string userId)
        {
            // The unencrypted twin of GetUserGameListPath, with the same machineId suffix but
            // without "Enc".
            return Path.Combine(GetUserFolder(userId), string.Format("UserGameList_{0}.xml", machineId));
        }

        /// <summary>
        /// Runs the plain-text-to-encrypted import once per user. The HKCU subkey is the marker,
        /// and it is created before any import, so a failed import is not retried on later calls.
        /// The lists are imported in a fixed order: local, extended local, user, settings, then
        /// history.
        /// </summary>
        private void ImportGameData(string userId)
        {
            // Without a registry (macOS, Linux) there is no import marker and nothing to import.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            RegistryKey rigkeys = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            string regPath = @"Software\Ixtelin\" + userId;
            // OpenSubKey returns null when the key is absent, which is the only case in which the
            // import runs.
            if (rigkeys.OpenSubKey(regPath) == null)
            {
                rigkeys.CreateSubKey(regPath);

                logger.Debug("Encrypting data");

                logger.Debug("Encrypting LGL");
                ImportPlainTextGameList<GameSignatureList>(userId, GetLocalGameListRigPath(userId), GetLocalGameListPath(userId), GetLocalGameListRigPath(userId), storageLockLgl);

                logger.Debug("Encrypting ELGL");
                // The extended local list shares the local list's lock, so both files are written
                // under the same guard.
                ImportPlainTextGameList<GameSignatureList>(userId, GetExtendedLocalGameListRig(userId), GetExtendedLocalGameList(userId), GetExtendedLocalGameListRig(userId), storageLockLgl);

                logger.Debug("Encrypting UGL");
                ImportPlainTextGameList<GameSignatureList>(userId, GetUserGameListRigPath(userId), GetUserGameListPath(userId), GetUserGameListRigPath(userId), storageLockUgl);

                logger.Debug("Encrypting GSL");
                ImportPlainTextGameList<GameSettingsList>(userId, GetGameSettingsListRigPath(userId), GetGameSettingsListPath(userId), GetGameSettingsListRigPath(userId), storageLockGsl);

                logger.Debug("Encrypting GHL");
                // Source and encrypted target are the same path and no plain copy is kept, so the
                // history file is overwritten in place by its encrypted form.
                ImportPlainTextGameList<GameLastPlayedList>(userId, GetGameHistoryListPath(userId), GetGameHistoryListPath(userId), null, storageLockGhl);
            }
        }

        /// <summary>
        /// Reads oldPlainTextPath as XML, writes an encrypted copy to filePathEncrypted, and
        /// re-saves the plain data to newPlainTextPath when that is given. Everything runs under
        /// the write lock. A missing source file only logs, and any exception is logged and
        /// swallowed, so callers cannot tell whether the import succeeded.
        /// </summary>
        private void ImportPlainTextGameList<TType>(string userId, string oldPlainTextPath, string filePathEncrypted, string newPlainTextPath, ReaderWriterLockSlim lockObject) where TType : class
        {
            // GetSafeUserId falls back to lastUserId, so this returns early only when no id was
            // given and none has been remembered.
            if (String.IsNullOrEmpty(GetSafeUserId(userId))) {
                return;
            }

            try
            {
                LogMessage("Entering GL Import write lock");
                lockObject.EnterWriteLock();
                LogMessage("Entered GL Import write lock");
                if (File.Exists(oldPlainTextPath))
                {
                    LogMessage("Reading old plain text file");
                    var data = serializers.XmlSerializer.DeserializePath<TType>(oldPlainTextPath, false);
                    // Each serialisation gets its own AES instance, disposed as soon as the
                    // encrypted file has been written.
                    using (var aes = CreateAes())
                    {
                        LogMessage("Encrypting the file");
                        serializers.CryptoXmlSerializer.Serialize<TType>(aes, data, filePathEncrypted);
                    }
                    if (!String.IsNullOrEmpty(newPlainTextPath))
                    {
                        LogMessage("Re-saving plain text file");
                        serializers.XmlSerializer.Serialize<TType>(data, newPlainTextPath);
                    }
                }
                else
                {
                    LogMessage("Plain text file does not exist");
                }
            }
            catch (Exception e)
            {
                LogMessage($"ImportPlainTextGameList threw an exception: {e.Message}");
            }
            finally
            {
                if (lockObject.IsWriteLockHeld)
                {
                    lockObject.ExitWriteLock();
                }
                // Logged on every exit path, including when the lock was never entered.
                LogMessage("Exited GL Import write lock");
            }
        }

        [DoNotObfuscate]
        private void LogMessage(string message)
        {
            // Prefixes every message with the class name. When logger is null nothing is written.
            var entireMessage = $"{nameof(GameListAndSettingsManager)}: {message}";
            logger?.Debug(entireMessage);
        }

        private void LogMessageFormat(string stringFormat, params object [] args)
        {
            // string.Format throws FormatException when stringFormat refers to more arguments than
            // are passed.
            LogMessage(string.Format(stringFormat, args));
        }

        private void NotifyGameSettingsUpdated(GameSettings gameSettings, string userId)
        {
            // The null-conditional invoke makes each of these notifiers a no-op when there are no
            // subscribers.
            GameSettingsUpdatedEvent?.Invoke(this, new GameSettingsListWithUserIdEventArgs(gameSettings, userId));
        }

        private void NotifyLocalGameListXmlUpdated(List<GameSignature> gameSignatures)
        {
            LocalGameListXmlUpdatedEvent?.Invoke(this, new GameSignatureListEventArgs(gameSignatures));
        }

        private void NotifyLocalGameSignatureUpdated(GameSignature gameSignature, string propertyName)
        {
            LocalGameSignatureUpdatedEvent?.Invoke(this, new GameSignatureUpdatedEventArgs(gameSignature, propertyName));
        }

        private void NotifyUserGameListXmlUpdated(List<GameSignature> userGameList, string userId)
        {
            if (UserGameListXmlUpdatedEvent != null)
            {
                // The user list event is raised only with a non-empty user id; otherwise the skip
                // is just logged.
                if (!String.IsNullOrEmpty(userId))
                {
                    UserGameListXmlUpdatedEvent.Invoke(this, new GameSignatureListWithUserIdEventArgs(userId, userGameList));
                }
                else
                {
                    LogMessage($"Skipping call to {nameof(UserGameListXmlUpdatedEvent)}() since user is [null].");
                }
            }
        }

        private void NotifyUserGameSignatureUpdated(GameSignature gameSignature, string propertyName)
        {
            UserGameSignatureUpdatedEvent?.Invoke(this, new GameSignatureUpdatedEventArgs(gameSignature, propertyName));
        }

        /// <summary>
        /// Handles a change to the master list file. Events that leave the write time equal to
        /// masterGameListWriteTime are ignored. The handler first waits for the file to become
        /// free, then waits for any running scan to end. After that it reloads configuration,
        /// raises the master list event and starts a new scan. Everything is done with blocking
        /// sleeps on the watcher's callback thread.
        /// </summary>
        private void OnMglFileChanged(object sender, FileSystemEventArgs e)
        {
            string msg = $"File: {e.FullPath} {e.ChangeType}";
            logger.Debug($"GameScanner({"OnMGLChangedNotification"}) : {msg}");
            if (File.GetLastWriteTime(e.FullPath) != masterGameListWriteTime)
            {
                bool fileReady = false;
                // Up to 10 attempts, one second apart, so this waits about 10 seconds at most. The
                // code goes on even if the file never became free.
                for (int tries = 0; tries < 10 && !fileReady; ++tries)
                {
                    try
                    {
                        // Opening with FileShare.None succeeds only when no other handle has the
                        // file open. The stream is closed at once, because it serves only as a
                        // readiness check.
                        using (FileStream fs = File.Open(e.FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            fileReady = true;
                        }
                    }
                    catch (IOException)
                    {

                    }
                    // The sleep happens only after a failed attempt, so a file that is already
                    // free adds no delay.
                    if (!fileReady)
                    {
                        Thread.Sleep(1000);
                    }
                }

                bool scanInProgress = true;
                // Checks the scanner up to 60 times, one second apart. A null gameScannerState
                // counts as not scanning.
                for (int i=0; i<60 && scanInProgress; i++) 
                {
                    if (gameScannerState != null && gameScannerState.IsScanning) {
                        logger?.Debug($"Waiting for scan to finish before MGL Change notification: {i}");
                        Thread.Sleep(1000);
                    }
                    else {
                        logger?.Debug($"Done waiting for scan to finish before MGL Change notification: {i}");
                        scanInProgress = false;
                    }
                }
                // If the scanner is still busy after about a minute, this change is dropped
                // entirely: Configure is not called and no event is raised.
                if (scanInProgress == true) {
                    logger?.Debug("Still scanning, skipping MGL Change notification");
                    return;
                }

                // Configuration is reloaded whether or not anyone listens; the event and the
                // rescan happen only when there is a subscriber.
                Configure(null);
                if (MasterGameListXmlUpdatedEvent != null)
                {
                    msg = $"File: {e.FullPath} {e.ChangeType} (new)";
                    logger.Debug($"GameScanner({"OnMGLChangedNotification"}) : {msg}");
                    MasterGameListXmlUpdatedEvent.Invoke(this, new GameListPathEventArgs(e.FullPath));
                    gameScannerState.StartScan(null);
                }
            }
        }

        /// <summary>
        /// Loads the blacklisted executable names from blacklist.xml in the resources folder. A
        /// loaded list gets a case-insensitive comparer using the current culture. A null result or
        /// any exception leaves an empty set with the default, case-sensitive comparer.
        /// </summary>
        private void ReadBlackList()
        {
            try
            {
                var blackListPath = Path.Combine(GMSUtil.GetExecutingAssemblyResources(), @"blacklist.xml");
                var blackListedExesXml = serializers.XmlSerializer.DeserializePath<HashSet<String>>(blackListPath, false);
                if (blackListedExesXml != null)
                {
                    blackListedExes = new HashSet<string>(blackListedExesXml, StringComparer.CurrentCultureIgnoreCase);
                }
                else
                {
                    blackListedExes = new HashSet<string>();
                }
            }
            catch(Exception e)
            {
                blackListedExes = new HashSet<string>();
            }
        }

        /// <summary>
        /// Reads the JSON cache names.dat, which maps strings to GUIDs, from SteamCmd/gmsappcache
        /// under the application base directory. A missing file or a read error yields an empty
        /// dictionary plus a log line, never an exception.
        /// </summary>
        private Dictionary<string, Guid> ReadEgidNameGuids()
        {
            var cacheFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SteamCmd", "gmsappcache", "names.dat");
            Dictionary<string, Guid> cache;
            try
            {
                if (File.Exists(cacheFile))
                {
                    cache = serializers.JsonSerializer.DeserializePath<Dictionary<string, Guid>>(cacheFile);
                }
                else
                {
                    cache = new Dictionary<string, Guid>();
                    LogMessage("GUIDs cache does not exist: " + cacheFile);
                }
            }
            catch (Exception e)
            {
                cache = new Dictionary<string, Guid>();
                LogMessage("Error reading GUIDs cache: " + e.Message);
            }

            return cache;
        }

        /// <summary>
        /// Same pattern as ReadEgidNameGuids, but reads guids.dat, whose keys map to lists of GUID
        /// and title pairs.
        /// </summary>
        private Dictionary<string, List<GuidAndGameTitle>> ReadEgidSteamGuids()
        {
            var cacheFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SteamCmd", "gmsappcache", "guids.dat");
            Dictionary<string, List<GuidAndGameTitle>> cache;
            try
            {
                if (File.Exists(cacheFile))
                {
                    cache = serializers.JsonSerializer.DeserializePath<Dictionary<string, List<GuidAndGameTitle>>>(cacheFile);
                }
                else
                {
                    cache = new Dictionary<string, List<GuidAndGameTitle>>();
                    LogMessage("GUIDs cache does not exist: " + cacheFile);
                }
            }
            catch (Exception e)
            {
                cache = new Dictionary<string, List<GuidAndGameTitle>>();
                LogMessage("Error reading GUIDs cache: " + e.Message);
            }

            return cache;
        }

        /// <summary>
        /// Under the history write lock, it decrypts the history file and keeps one entry per
        /// INFO_EntryGUID: the one with the latest LastPlayedDateTime. The file is rewritten only
        /// when duplicates were found, and then it is also stamped with the machine id and name and
        /// reordered. A missing file, or a list longer than 1000 entries, is left unchanged.
        /// </summary>
        private void RemoveDuplicateGameHistoryEntries(string userId)
        {
            try
            {
                storageLockGhl.EnterWriteLock();
                string ghlPath = GetGameHistoryListPath(userId);
                GameLastPlayedList gamesHistoryList = null;
                if (File.Exists(ghlPath))
                {
                    using (var aes = CreateAes())
                    {
                        gamesHistoryList = serializers.CryptoXmlSerializer.DeserializePath<GameLastPlayedList>(aes, ghlPath, false);
                    }
                }

                // In stress-tests we can have thousands of entries in the game history list
                // this is a sanity check that the GHL list is not abnormally long
                if (gamesHistoryList != null && gamesHistoryList.LastPlayedList.Count <= 1000)
                {
                    // Example: three entries share a GUID, played at 10:00, 12:00 and 11:00. That
                    // makes one group of three; 12:00 is kept and the other two are removed.
                    var duplicateEntries = gamesHistoryList.LastPlayedList
                        .GroupBy(game => game.GameInfo.INFO_EntryGUID)
                        .Where(group => group.Count() > 1)
                        .ToList();

                    if (duplicateEntries.Count > 0)
                    {
                        foreach (var group in duplicateEntries)
                        {
                            // Keep the most recent entry (sorted by LastPlayedDateTime)
                            var entriesToRemove = group.OrderByDescending(g => g.LastPlayedDateTime).ToList();
                            // OrderByDescending is stable, so when two entries have the same time,
                            // the one that comes first in the list is the one kept.
                            entriesToRemove.RemoveAt(0);

                            foreach (var entry in entriesToRemove)
                            {
                                gamesHistoryList.LastPlayedList.Remove(entry);
                            }
                        }

                        gamesHistoryList.MachineId = MachineId;
                        gamesHistoryList.MachineName = Environment.MachineName;
                        // Reordering happens after removal and before the save, so the file is
                        // written already sorted.
                        gamesHistoryList.OrderLastPlayedList();

                        using (var aes = CreateAes())
                        {
                            serializers.CryptoXmlSerializer.Serialize<GameLastPlayedList>(aes, gamesHistoryList, ghlPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage($"RemoveDuplicateGameHistoryEntries threw an exception: {e.Message}");
            }
            finally
            {
                if (storageLockGhl.IsWriteLockHeld)
                {
                    storageLockGhl.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Removes the characters ™, ®, -, _, ?, @, apostrophe, colon and period; spaces and other
        /// characters stay. Example: "Game-Name: Two™" becomes "GameName Two". Null or empty input
        /// returns the empty string.
        /// </summary>
        private string RemoveSpecialChar(string source)
        {
            if (!String.IsNullOrEmpty(source))
            {
                return source.Replace("™", String.Empty).Replace("®", String.Empty).Replace("-", String.Empty)
                    .Replace("_", String.Empty).Replace("?", String.Empty).Replace("@", String.Empty).Replace("'", String.Empty)
                    .Replace(":", String.Empty).Replace(".", String.Empty);
            }
            else
            {
                return string.Empty;
            }
        }

        private void UpdateExtendedGameList(string userId)
        {
            var safeUserId = GetSafeUserId(userId);
            if (String.IsNullOrEmpty(safeUserId))
            {
                return;
            }

            // Called before the extended file is read; its return value is discarded.
            GetLocalGameList(safeUserId);

            string elglPath = GetExtendedLocalGameList(safeUserId);
            GameSignatureList elgl;
            if (File.Exists(elglPath))
            {
                // Decryption and deserialisation sit outside the try below, so an exception here
                // reaches the caller.
                using (var aes = CreateAes())
                {
                    elgl = serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(aes, elglPath, false);
                }
            }
            else
            {
                elgl = null;
            }

            // Nothing is saved when the file is missing or has no signature list.
            if (elgl != null && elgl.SignatureList != null)
            {
                try
                {
                    var extractedGameSignatures = new List<GameSignature>();
                    foreach (var game in elgl.SignatureList)
                    {
                        // Only entries whose EntryGUID appears in internalGameSignatures are kept.
                        // The looked-up signature itself is not used.
                        var isInternalGame = internalGameSignatures.TryGetValue(game.EntryGUID, out var gameSignature);
                        if (isInternalGame)
                        {
                            extractedGameSignatures.Add(game);
                        }
                    }

                    // Saved even when no entry matched, which replaces the file with an empty
                    // list.
                    SaveExtendedLocalGameList(safeUserId, extractedGameSignatures);
                }
                catch (Exception)
                {
                    // Ignore for now, we can re-scan in order to generate a new extended local game list
                }
            }
        }

        /// <summary>
        /// Upgrades stored lists in two phases. Under the user list write lock, each user game is
        /// refreshed from its master entry: settings are copied, launch helpers are rebuilt and the
        /// settings' INFO fields are realigned. Settings are saved while the lock is held, the user
        /// list after it is released. Then, under the local list lock, blank local fields are
        /// filled from the master list, and the local list is saved after that lock is released.
        /// </summary>
        private void UpgradeGameListData(string userId)
        {
            bool saveGameSettings = false;
            bool saveUserGameList = false;
            bool saveLocalGameList = false;

            logger.Debug("Upgrading Game List data for " + userId);
            try
            {
                storageLockUgl.EnterWriteLock();
                LoadGameSettingsCache(userId);
                if (UserGameList.TryGetValue(userId, out var currentUserGameList))
                {
                    if (currentUserGameList != null)
                    {
                        foreach (var game in currentUserGameList)
                        {
                            // The save flag is set whenever this signature raises PropertyChanged,
                            // including during the copy and fix-up calls below, so any change
                            // leads to a save.
                            game.PropertyChanged += (sender, args) => {
                                saveUserGameList = true;
                            };

                            // Set only for this game, unlike saveGameSettings, which covers the
                            // whole list.
                            bool gameSettingsChanged = false;
                            var gameSettings = GetGameSettingsFromCache(new GameInfo(game), userId);
                            if (gameSettings != null)
                            {
                                gameSettings.PropertyChanged += (sender, args) => {
                                    saveGameSettings = true;
                                    gameSettingsChanged = true;
                                };
                            }

                            // Looks up the GUID first and uses the fuzzy FindMatchInMasterGameList
                            // only when the GUID is not in the master list.
                            var matchingMglEntry = MasterGameListDictionary.ContainsKey(game.EntryGUID) ? 
                                MasterGameListDictionary[game.EntryGUID] : FindMatchInMasterGameList(game);
                            if (matchingMglEntry != null)
                            {
                                // A non-empty LaunchParams is put back after the copy. An empty
                                // one keeps whatever CopyGameSignatureSettings wrote.
                                string oldParams = null;
                                if (!string.IsNullOrEmpty(game.LaunchParams)) {
                                    oldParams = game.LaunchParams;
                                }

                                game.CopyGameSignatureSettings(matchingMglEntry);

                                if (!String.IsNullOrEmpty(oldParams)) {
                                    game.LaunchParams = oldParams;
                                }

                                if (!String.IsNullOrEmpty(matchingMglEntry.LaunchHelper))
                                {
                                    // Each component is resolved under the user profile. A
                                    // component that exists is appended as is. Otherwise both
                                    // AdjustLaunchHelper modes (false, then true) are tried, and
                                    // each success is appended. Components are joined with "|".
                                    // Example: A exists and B exists only after adjustment, which
                                    // gives "A|B2". If nothing resolves, the launch helper becomes
                                    // empty.
                                    var launchHelpers = gameSignatureHelper.GetComponents(matchingMglEntry.LaunchHelper);
                                    string fixedUpLaunchHelper = string.Empty;
                                    foreach (var launchHelper in launchHelpers)
                                    {
                                        var fixedUpLaunchHelperOption = GetPathInUserProfile(launchHelper);
                                        if (File.Exists(fixedUpLaunchHelperOption))
                                        {
                                            if (fixedUpLaunchHelper != string.Empty)
                                            {
                                                fixedUpLaunchHelper += "|";
                                            }
                                            fixedUpLaunchHelper += fixedUpLaunchHelperOption;
                                        }
                                        else
                                        {
                                            var potentialLaunchHelperPath = fixedUpLaunchHelperOption;
                                            if (gameSignatureHelper.AdjustLaunchHelper(ref potentialLaunchHelperPath, game.LaunchExe, false))
                                            {
                                                if (fixedUpLaunchHelper != string.Empty)
                                                {
                                                    fixedUpLaunchHelper += "|";
                                                }
                                                fixedUpLaunchHelper += potentialLaunchHelperPath;
                                            }

                                            // potentialLaunchHelperPath is passed by ref, so the
                                            // second attempt starts from whatever the first
                                            // attempt left in it.
                                            if (gameSignatureHelper.AdjustLaunchHelper(ref potentialLaunchHelperPath, game.LaunchExe, true))
                                            {
                                                if (fixedUpLaunchHelper != string.Empty)
                                                {
                                                    fixedUpLaunchHelper += "|";
                                                }
                                                fixedUpLaunchHelper += potentialLaunchHelperPath;
                                            }
                                        }
                                    }

                                    game.LaunchHelper = fixedUpLaunchHelper;
                                    // FixLaunchExe runs only when the master entry has a launch
                                    // helper.
                                    gameSignatureHelper.FixLaunchExe(game);
                                }

                                // these should never change on a user's computer, so definitely override
                                if (gameSettings != null)
                                {
                                    gameSettings.INFO_EntryGUID = game.EntryGUID;
                                    gameSettings.INFO_DisplayName = game.DisplayName;
                                    gameSettings.INFO_GameID = game.GameID;
                                    gameSettings.INFO_LaunchExe = game.LaunchExe;
                                }
                            }

                            if (game.SourceEx == GameSignature.GameSourceEx.BATTLENET)
                            {
                                // StartsWith(string) is case-sensitive, so only URLs starting with
                                // lowercase "battlenet" are cleared.
                                if (game.LaunchUrl?.StartsWith("battlenet") == true)
                                {
                                    game.LaunchUrl = String.Empty;
                                }
                            }

                            // Changed settings go back to the cache one game at a time; the disk
                            // save for all games follows after the loop.
                            if (gameSettingsChanged)
                            {
                                SetGameSettingsCache(gameSettings, userId);
                            }
                        }
                    }
                }

                if (saveGameSettings)
                {
                    SaveGameSettingsCache(userId);
                }
            }
            catch (Exception e)
            {
                // After an exception both flags are cleared, so a partly upgraded user list or
                // settings cache is not saved. The local list phase still runs.
                saveGameSettings = false;
                saveUserGameList = false;
                LogMessage($"UpgradeGameListData threw an exception: {e.Message}");
            }
            finally
            {
                if (storageLockUgl.IsWriteLockHeld)
                {
                    storageLockUgl.ExitWriteLock();
                }
            }

            if (saveUserGameList)
            {
                // The user list is saved only after its write lock has been released.
                SaveUserGameList(userId);
            }

            try
            {
                storageLockLgl.EnterWriteLock();
                if (localGameLists.TryGetValue(userId, out var currentLocalGameList))
                {
                    if (currentLocalGameList != null)
                    {
                        foreach (var game in currentLocalGameList)
                        {
                            // This phase only fills blank local values from the master entry;
                            // values already set locally are never overwritten.
                            if (MasterGameListDictionary.TryGetValue(game.EntryGUID, out var mglGame))
                            {
                                // If old LGL values are blank, apply new values from MGL
                                if (String.IsNullOrEmpty(game.GameRenders) && !String.IsNullOrEmpty(mglGame.GameRenders))
                                {
                                    game.GameRenders = mglGame.GameRenders;
                                    saveLocalGameList = true;
                                }

                                if (String.IsNullOrEmpty(game.GameGenres) && !String.IsNullOrEmpty(mglGame.GameGenres))
                                {
                                    game.GameGenres = mglGame.GameGenres;
                                    saveLocalGameList = true;
                                }

                                if (String.IsNullOrEmpty(game.LaunchParams) && !String.IsNullOrEmpty(mglGame.LaunchParams))
                                {
                                    game.LaunchParams = mglGame.LaunchParams;
                                    saveLocalGameList = true;
                                }
                            }

                            if (game.SourceEx == GameSignature.GameSourceEx.BATTLENET)
                            {
                                if (game.LaunchUrl?.StartsWith("battlenet") == true)
                                {
                                    game.LaunchUrl = String.Empty;
                                    saveLocalGameList = true;
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                saveLocalGameList = false;
                LogMessage($"UpgradeGameListData threw an exception: {e.Message}");
            }
            finally
            {
                if (storageLockLgl.IsWriteLockHeld)
                {
                    storageLockLgl.ExitWriteLock();
                }
            }

            // Saved after the local list lock has been released, and only if something above
            // actually changed.
            if (saveLocalGameList)
            {
                SaveLocalGameList(userId);
            }
        }

        private void SetupIxtelinAnalytics(string userId)
        {
        }

        /// <summary>
        /// Permissions are set first, on the containing folder for a file; the shell command also
        /// creates that folder with mkdir -p.
        /// </summary>
        private void CreateDirectoryOrFile(bool isFile, string dir)
        {
            SetDirectoryPermissions(isFile ? Path.GetDirectoryName(dir) : dir);
            if (isFile)
            {
                // An existing file is left untouched. The stream from File.Create is disposed at
                // once so no handle stays open.
                if (!File.Exists(dir))
                {
                    var stream = File.Create(dir); // This creates the file too
                    stream.Dispose();
                }
            }
            else if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Runs bash with a fixed script that creates the folder and recursively sets 755 on it.
        /// The path is passed as positional argument $1, with "bash" as $0, so spaces or quotes in
        /// it are not parsed as shell syntax. A null path becomes an empty argument. The call
        /// blocks until bash exits, and the exit code is not checked.
        /// </summary>
        private void SetDirectoryPermissions(string path)
        {
            var permissionsProcess = new Process() {
                StartInfo = new ProcessStartInfo() {
                    FileName = "/bin/bash",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            permissionsProcess.StartInfo.ArgumentList.Add("-c");
            permissionsProcess.StartInfo.ArgumentList.Add("mkdir -p \"$1\" && chmod -R 755 \"$1\"");
            permissionsProcess.StartInfo.ArgumentList.Add("bash");
            permissionsProcess.StartInfo.ArgumentList.Add(path ?? string.Empty);
            permissionsProcess.Start();
            permissionsProcess.WaitForExit();
        }

        /// <summary>
        /// Returns a display name for a process. "steam_osx" becomes "steam". If the executable
        /// path contains a ".app" folder whose stem differs from the process name, that stem is
        /// returned. Otherwise the result is ProcessName. Example:
        /// /Applications/Foo.app/Contents/MacOS/Foo Helper, with process name "Foo Helper", returns
        /// "Foo".
        /// </summary>
        private string checkProcessName(Process process) {
            if (process.MainModule == null) {
                return process.ProcessName;
            }

            string nameByPath = "";
            string processName = process.ProcessName;
            string filePath = process.MainModule.FileName;
            // The split is on '/', so a Windows path with backslashes gives one part and returns
            // the plain process name below.
            string[] pathParts = filePath.Split('/');

            try {
                if (!string.IsNullOrEmpty(processName) && processName.Equals("steam_osx")) {
                    return "steam";
                }

                if (string.IsNullOrEmpty(processName) || string.IsNullOrEmpty(filePath) || pathParts.Length < 2) {
                    return processName;
                }

                nameByPath = getNameByPath(filePath);
                
                if (!string.IsNullOrEmpty(nameByPath) && !processName.Equals(nameByPath)) {
                    return nameByPath;
                }
            } catch (Exception) {
                return process.ProcessName;
            }

            return process.ProcessName;
        }

        /// <summary>
        /// Returns the shortest text that lies after a match of start and before the next match of
        /// end. It returns the empty string when there is no match. start and end are used as regex
        /// patterns, so metacharacters must be escaped. Example: Substring("a[x]b", "\\[", "\\]")
        /// returns "x".
        /// </summary>
        private string Substring(string text, string start, string end) {
            Regex regex = new Regex($"(?<=({start}))[.\\s\\S]*?(?=({end}))", RegexOptions.Singleline | RegexOptions.Multiline);
            return regex.Match(text).Value;
        }

        private string getNameByPath(string path) {
            // Processes like "Skype" have .app in folder, but process name is "Skype Web Helper" (not found) or "Skype"
            string nameByAppFolder = "";
            string[] pathParts = path.Split('/');

            // Takes the first path segment that contains ".app" anywhere and cuts it at the first
            // occurrence. "Foo.app" gives "Foo", and "My.apps" gives "My". With no such segment
            // the result is empty.
            foreach (string name in pathParts) {
                if (name.Contains(".app")) {
                    int index = name.IndexOf(".app");
                    nameByAppFolder = name.Substring(0, index);
                    break;
                }
            }

            return nameByAppFolder;
        }

        // Copies game database files to the (safe) appropriate user folder
        private void ConfigureGameDB(string userId)
        {
            // The destination is created even when there is nothing to copy.
            string safeUserDir = Path.Combine(GetUserFolder(userId), "gmsappcache");
            // A relative path, so it is resolved against the process's current working directory,
            // not the assembly location.
            string gmsAppCache = @"../3rdParty/SteamCmd/gmsappcache";
            if (!Directory.Exists(safeUserDir)) {
                Directory.CreateDirectory(safeUserDir);
            }

            if (Directory.Exists(gmsAppCache)) {
                var allFiles = Directory.GetFiles(gmsAppCache,"*",SearchOption.AllDirectories);
                foreach (var sourceFile in allFiles)
                {
                    // GetFiles returns paths that start with the given folder string. Removing
                    // that prefix and the leading separators keeps the subfolder layout. Example:
                    // ".../gmsappcache/sub/a.dat" becomes "sub/a.dat".
                    string relativePath = sourceFile.Substring(gmsAppCache.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    string destFile = Path.Combine(safeUserDir, relativePath);

                    var parentDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }

                    // Existing files in the user copy are overwritten on every call.
                    File.Copy(sourceFile, destFile, true);
                }
            }
        }

        private bool IsSubdirectory(string parentDirectory, string subdirectory)
        {
            // Both paths are made absolute and lose a trailing separator before one is added back
            // to the parent below.
            string parentDir = Path.GetFullPath(parentDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string subDir = Path.GetFullPath(subdirectory).TrimEnd(Path.DirectorySeparatorChar);

            if (parentDir[parentDir.Length - 1] != Path.DirectorySeparatorChar)
            {
                parentDir += Path.DirectorySeparatorChar;
            }

            // The trailing separator keeps "/data/app" from matching "/data/apple". A path equal
            // to the parent returns false, because it lacks that separator. The comparison is
            // case-sensitive.
            return subDir.StartsWith(parentDir);
		}

        /// <summary>
        /// Holds a display name, a launch executable and a registry key and value name, all as
        /// plain strings.
        /// </summary>
        private class UplayExtractionData
        {
            public string DisplayName { get; set; }
            public string LaunchExe { get; set; }
            public string RegistryKey { get; set; }
            public string RegistryValue { get; set; }
        }
    }
}
