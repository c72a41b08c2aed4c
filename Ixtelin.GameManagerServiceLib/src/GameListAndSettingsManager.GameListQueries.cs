/*
 * Answers per-user lookups over the game lists kept by GameListAndSettingsManager: local, user and
 * master signature lists, per-game settings, play history, running processes and data folder
 * paths. The local and user lists live in per-user dictionaries keyed by the lowercased safe user
 * id, each guarded by its own reader/writer lock (Lgl, Ugl, Mgl, Ghl, UserMapping). Loader methods
 * read the encrypted XML file under a write lock and store the result, even null, in the
 * dictionary. The Cached variants read the dictionary under a read lock and call the loader only
 * on a miss. Most methods catch exceptions, log them and return null, an empty list or a default
 * value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        /// <summary>
        /// Searches the cached local list first and the cached user list only if nothing matched
        /// there. An entry matches on its EntryGUID, or on a case-insensitive (current culture)
        /// DisplayName when gameName is non-empty. With a null or empty gameName only the GUID is
        /// compared. Returns null when nothing matches or when any exception is thrown.
        /// </summary>
        public GameSignature GetGameSignatureByName(Guid entryGuid, string userId, string gameName = null)
        {
            var safeUserId = GetSafeUserId(userId);
            try
            {
                // Both read-lock lookups in this file take the Lgl lock before the Ugl lock.
                storageLockLgl.EnterReadLock();
                storageLockUgl.EnterReadLock();
                // The trailing ?? covers a user whose dictionary value is null. GetLocalGameList
                // and GetUserGameList store null when the file is missing, so TryGetValue can
                // succeed and still yield null.
                var localGameList = (this.localGameLists.TryGetValue(safeUserId.ToLower(), out var temp_loc) ? temp_loc : new List<GameSignature>()) ?? new List<GameSignature>();
                var userGameList = (this.UserGameList.TryGetValue(safeUserId.ToLower(), out var temp_usr) ? temp_usr : new List<GameSignature>()) ?? new List<GameSignature>();

                var gameSignature =
                    localGameList.FirstOrDefault(
                        lgl => entryGuid.Equals(lgl.EntryGUID) || (!string.IsNullOrEmpty(gameName) &&
                                                                   gameName.Equals(lgl.DisplayName,
                                                                       StringComparison.CurrentCultureIgnoreCase))) ??
                    userGameList.FirstOrDefault(ugl =>
                        entryGuid.Equals(ugl.EntryGUID) || (!string.IsNullOrEmpty(gameName) &&
                                                            gameName.Equals(ugl.DisplayName,
                                                                StringComparison.CurrentCultureIgnoreCase)));
                return gameSignature;
            }
            catch (Exception e)
            {
                LogMessage(string.Format("ClearUserGameList threw an exception: {0}", e.Message));
                return null;
            }
            finally
            {
                // Each lock is checked before release, so an exception thrown while entering the
                // first lock does not lead to exiting a lock this thread never took.
                if (storageLockLgl.IsReadLockHeld) storageLockLgl.ExitReadLock();
                if (storageLockUgl.IsReadLockHeld) storageLockUgl.ExitReadLock();
            }
        }

        public GameAttributeState GetHiddenState(GameInfo gameInfo, string userId)
        {
            // The settings record is the only source: a record yields TRUE or FALSE from
            // ATT_IsHidden, and no record yields NOT_FOUND.
            var gss = GetGameSettings(gameInfo, userId);

            // if gss == null, return GameAttributeState.ATTRIBUTE_NOT_SET

            if (gss != null)
            {
                return gss.ATT_IsHidden ? GameAttributeState.TRUE : GameAttributeState.FALSE;
            }

            return GameAttributeState.NOT_FOUND;
        }

        public GameAttributeState GetHwBoostState(GameInfo gameInfo, string userId)
        {
            // Same three-way mapping as GetHiddenState, read from ATT_IsHWBoostON.
            var gss = GetGameSettings(gameInfo, userId);

            // if gss == null, return GameAttributeState.ATTRIBUTE_NOT_SET

            if (gss != null)
            {
                return gss.ATT_IsHWBoostON ? GameAttributeState.TRUE : GameAttributeState.FALSE;
            }

            return GameAttributeState.NOT_FOUND;
        }

        public string GetIconFolder(string userId)
        {
            // GetUserFolder may create the base user folder, but the GameIcons subfolder is
            // created here only when a user id is given. With a null id the returned path may not
            // exist yet.
            var path = Path.Combine(GetUserFolder(userId), "GameIcons");

            if (userId != null) // Only double-checks for logged-on users
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }

            return path;
        }

        public DateTime GetInteractTime(GameInfo gameInfo, string userId)
        {
            // new DateTime() is DateTime.MinValue, which callers receive when the game info is
            // empty or no signature is found.
            var interactTime = new DateTime();
            var safeUserId = GetSafeUserId(userId);

            if (!gameInfo.IsNullOrEmptyInfo())
            {
                // to cater older api that doesnt have launch_exe
                var gs = GetGameSignature(gameInfo.INFO_EntryGUID, safeUserId, gameInfo.INFO_LaunchExe) ??
                         GetGameSignature(gameInfo.INFO_GameID, safeUserId);

                if (gs != null)
                {
                    interactTime = gs.LastInteractTime;
                }
            }

            return interactTime;
        }

        public GameLastPlayedInfo GetLastPlayedGame(string userId)
        {
            GameLastPlayedInfo lastPlayedGame = null;
            // Reuses the history query with a limit of 1, so the newest entry by
            // LastPlayedDateTime comes back. Returns null when the history is empty, missing or
            // unreadable.
            var getRecentGames = GetRecentPlayedGames(userId, 1);

            if (getRecentGames != null && getRecentGames.Any())
            {
                lastPlayedGame = getRecentGames[0];
            }

            return lastPlayedGame;
        }

        /// <summary>
        /// Either returns the in-memory list or reloads it from the user's encrypted file,
        /// depending on scanner state. While a scan is running, the file is not read and whatever
        /// the dictionary holds is returned. Otherwise the file is read and the result replaces the
        /// dictionary entry, so callers see the file's contents as of this call. The list object
        /// stored in the dictionary is returned as is.
        /// </summary>
        public List<GameSignature> GetLocalGameList(string userId)
        {
            var safeUserId = GetSafeUserId(userId);

            if (string.IsNullOrEmpty(safeUserId))
            {
                return null;
            }

            List<GameSignature> localGameList = null;
            // The property pattern is false when gameScannerState is null, so a null scanner state
            // takes the reload branch.
            if (gameScannerState is { IsScanning: true })
            {
                LogMessage(
                    "GetLocalGameList: Scanning in progress, so returning local cache of LocalGameList.");

                try
                {
                    // A read lock is enough here because this branch only reads the dictionary.
                    storageLockLgl.EnterReadLock();

                    if (!localGameLists.TryGetValue(safeUserId.ToLower(), out localGameList))
                    {
                        localGameList = null;
                    }

                    return localGameList;
                }
                catch (Exception e)
                {
                    localGameList = null;
                    LogMessage(string.Format("GetLocalGameList threw an exception: {0}", e.Message));
                    return localGameList;
                }
                finally
                {
                    if (storageLockLgl.IsReadLockHeld) storageLockLgl.ExitReadLock();
                }
            }
            else
            {
                // don't have localGameList yet.. load the file
                localGameList = null;

                try
                {
                    // A write lock is needed because this branch stores into localGameLists. It
                    // also keeps readers from seeing the entry while it is being replaced.
                    storageLockLgl.EnterWriteLock();

                    var fileName = GetLocalGameListPath(safeUserId);
                    GameSignatureList localGameListXml;
                    if (File.Exists(fileName))
                    {
                        using (var aes = CreateAes())
                        {
                            localGameListXml = serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(aes, fileName, false);
                        }
                    }
                    else
                    {
                        localGameListXml = null;
                    }

                    // A missing file, or a file whose SignatureList is null, leaves localGameList
                    // null.
                    if (localGameListXml?.SignatureList != null)
                    {
                        localGameList = localGameListXml.SignatureList;
                    }

                    // Null is stored as well, so a later cached lookup finds the key with a null
                    // value and treats it as a miss.
                    localGameLists[safeUserId.ToLower()] = localGameList;

                    return localGameList;
                }
                catch (Exception e)
                {
                    LogMessage(string.Format("ClearUserGameList threw an exception: {0}", e.Message));
                    // On failure the dictionary is left untouched. localGameList holds the loaded
                    // list if the exception came after deserialising, otherwise null.
                    return localGameList;
                }
                finally
                {
                    if (storageLockLgl.IsWriteLockHeld) storageLockLgl.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns the in-memory list when one is present and reads the file only on a miss. A key
        /// holding null counts as a miss, so for a user without a local list file every call goes
        /// back to GetLocalGameList.
        /// </summary>
        public List<GameSignature> GetLocalGameListCached(string userId)
        {
            var safeUserId = GetSafeUserId(userId);

            if (string.IsNullOrEmpty(safeUserId))
            {
                return null;
            }

            List<GameSignature> theCachedLocalGameList;
            try
            {
                storageLockLgl.EnterReadLock();

                if (!localGameLists.TryGetValue(safeUserId.ToLower(), out theCachedLocalGameList))
                {
                    theCachedLocalGameList = null;
                }
            }
            catch (Exception e)
            {
                theCachedLocalGameList = null;
                LogMessage(string.Format("GetLocalGameList threw an exception: {0}", e.Message));
            }
            finally
            {
                // The read lock is released before the fallback call, because GetLocalGameList may
                // enter the write lock on the same lock.
                if (storageLockLgl.IsReadLockHeld) storageLockLgl.ExitReadLock();
            }

            if (theCachedLocalGameList == null)
            {
                // perhaps first query, so need to load from file. Will take a bit longer..
                theCachedLocalGameList = GetLocalGameList(userId);
            }

            return theCachedLocalGameList;
        }

        /// <summary>
        /// Reads and decrypts the master list at masterGameListPath on every call, without a lock
        /// and without caching. Exceptions from the read reach the caller.
        /// </summary>
        public GameSignatureList GetMasterGameList()
        {
            GameSignatureList gameSignatureList;
            // create a new cryptographic provider
            // use the new provider to decode the existing master game list file
            using (var aes = CreateAes())
            {
                gameSignatureList = serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(aes, masterGameListPath, true);
            }

            return gameSignatureList;
        }

        /// <summary>
        /// Decompresses the whole gzip file into one string before deserialising it as plain
        /// (unencrypted) XML. Missing files and bad data throw to the caller.
        /// </summary>
        public GameSignatureList GetMasterGameListFromGzFile(string filePath)
        {
            var xmlStr = string.Empty;

            using (var fileStream = File.OpenRead(filePath))
            using (var decompressionStream = new GZipStream(fileStream, CompressionMode.Decompress, true))
            using (var streamReader = new StreamReader(decompressionStream))
            {
                xmlStr = streamReader.ReadToEnd();
            }

            return serializers.XmlSerializer.DeserializeString<GameSignatureList>(xmlStr, true);
        }

        /// <summary>
        /// Same as the gzip variant but for an uncompressed plain XML file.
        /// </summary>
        public GameSignatureList GetMasterGameListFromXmlFile(string filePath)
        {
            var xmlStr = string.Empty;

            using (var fileStream = File.OpenRead(filePath))
            using (var streamReader = new StreamReader(fileStream))
            {
                xmlStr = streamReader.ReadToEnd();
            }

            GameSignatureList gameSignatureList = serializers.XmlSerializer.DeserializeString<GameSignatureList>(xmlStr, true);

            return gameSignatureList;
        }

        public GameListInfo GetMasterGameListInfo()
        {
            return masterGameListInfo;
        }

        public string GetMasterGameListVersion()
        {
            return masterGameListVersion;
        }

        /// <summary>
        /// Collects every signature from the cached local and user lists whose executables match
        /// exePath. The result holds all local matches first, then the user matches. There is no
        /// de-duplication, so the same game held in both lists appears twice. Lists are not loaded
        /// from disk here, so a user never loaded yields an empty result.
        /// </summary>
        public List<GameSignature> GetMatchingGameSignatures(string userId, string exePath)
        {
            var safeUserId = GetSafeUserId(userId);
            var gameSignatures = new List<GameSignature>();
            try
            {
                storageLockLgl.EnterReadLock();
                storageLockUgl.EnterReadLock();
                var localGameList = (this.localGameLists.TryGetValue(safeUserId.ToLower(), out var temp_loc) ? temp_loc : new List<GameSignature>()) ?? new List<GameSignature>();
                var userGameList = (this.UserGameList.TryGetValue(safeUserId.ToLower(), out var temp_usr) ? temp_usr : new List<GameSignature>()) ?? new List<GameSignature>();

                // The suffix test is case-insensitive, so LaunchExe "C:\Games\X\Run.exe" matches
                // exePath "run.exe" and also "X\Run.exe". The helper checks for alternative exes,
                // other default exes and overlay tracking are each tried when the suffix test
                // fails.
                gameSignatures.AddRange(localGameList.Where(lgl =>
                    (!string.IsNullOrEmpty(exePath) &&
                     lgl.LaunchExe.EndsWith(exePath, StringComparison.CurrentCultureIgnoreCase)) ||
                    gameSignatureHelper.ContainsAlternativeExe(lgl, exePath) ||
                    gameSignatureHelper.DoesExeMatchOtherDefaultExes(lgl, exePath) ||
                    gameSignatureHelper.MatchesOverlayTracking(lgl, exePath)));

                gameSignatures.AddRange(userGameList.Where(lgl =>
                    (!string.IsNullOrEmpty(exePath) &&
                     lgl.LaunchExe.EndsWith(exePath, StringComparison.CurrentCultureIgnoreCase)) ||
                    gameSignatureHelper.ContainsAlternativeExe(lgl, exePath) ||
                    gameSignatureHelper.DoesExeMatchOtherDefaultExes(lgl, exePath) ||
                    gameSignatureHelper.MatchesOverlayTracking(lgl, exePath)));
            }
            catch (Exception e)
            {
                // On any exception, partial matches already added are discarded and an empty list
                // is returned.
                gameSignatures = new List<GameSignature>();
                LogMessage(string.Format("GetMatchingGameSignatures threw an exception: {0}", e.Message));
            }
            finally
            {
                if (storageLockLgl.IsReadLockHeld) storageLockLgl.ExitReadLock();
                if (storageLockUgl.IsReadLockHeld) storageLockUgl.ExitReadLock();
            }

            return gameSignatures;
        }

        public List<GameSettings> GetMostPlayedGames(string userId)
        {
            // Sorts all settings entries by ATT_UserTotalPlayedTime, highest first. Returns null
            // when GetGameSettingsList returns null.
            var games = GetGameSettingsList(userId)?.SettingsList.OrderByDescending(s => s.ATT_UserTotalPlayedTime)
                .ToList();
            return games;
        }

        public GameAttributeState GetOverlayState(GameInfo gameInfo, string userId, string appName)
        {
            var gss = GetGameSettings(gameInfo, userId);
            // if gss == null, return GameAttributeState.ATTRIBUTE_NOT_SET

            if (gss != null)
            {
                // The overlay flag is read per application name, so the same game can report
                // different states for different appName values.
                return gss.GetIsOverlayOn(appName) ? GameAttributeState.TRUE : GameAttributeState.FALSE;
            }

            return GameAttributeState.NOT_FOUND;
        }

        public GameAttributeOption GetOverlaySupportOption(Guid entryGuid, string gameId, string userId)
        {
            GameAttributeOption attr;

            // Tries the entry GUID first and the game id only when the GUID lookup finds nothing.
            var gameSignature = GetGameSignature(entryGuid, userId) ?? GetGameSignature(gameId, userId);
            if (gameSignature == null)
            {
                attr = GameAttributeOption.NOT_FOUND;
            }
            else
            {
                // Only the exact string "1" gives TRUE; null, "0" or any other text gives FALSE.
                attr = gameSignature.OverlayEnabled == "1"
                    ? GameAttributeOption.TRUE
                    : GameAttributeOption.FALSE;
            }

            return attr;
        }

        /// <summary>
        /// Reads the history file on each call and sorts it newest first by LastPlayedDateTime. A
        /// negative maximum returns an empty list at once, zero returns every entry, and n &gt; 0
        /// returns at most n. For example, with 5 entries and maxNumberOfEntries 2, the two most
        /// recent entries come back. A missing or unreadable file also yields an empty list, never
        /// null.
        /// </summary>
        public List<GameLastPlayedInfo> GetRecentPlayedGames(string userId, int maxNumberOfEntries)
        {
            if (maxNumberOfEntries < 0)
            {
                return new List<GameLastPlayedInfo>();
            }

            List<GameLastPlayedInfo> lastPlayedGames = new List<GameLastPlayedInfo>();
            GameLastPlayedList gameLastPlayedXml;

            try
            {
                // The Ghl read lock covers only the file read; sorting happens after release on
                // the deserialised copy.
                storageLockGhl.EnterReadLock();

                var fileName = GetGameHistoryListPath(userId);
                if (File.Exists(fileName))
                {
                    // create a new cryptographic provider
                    // use the new provider to decode the existing game last played file
                    using (var aes = CreateAes())
                    {
                        gameLastPlayedXml = serializers.CryptoXmlSerializer.DeserializePath<GameLastPlayedList>(aes, fileName, false);
                    }
                }
                else
                {
                    gameLastPlayedXml = null;
                }
            }
            catch (Exception e)
            {
                gameLastPlayedXml = null;
                LogMessage(string.Format("ClearUserGameList threw an exception: {0}", e.Message));
            }
            finally
            {
                if (storageLockGhl.IsReadLockHeld) storageLockGhl.ExitReadLock();
            }

            if (gameLastPlayedXml != null)
            {
                if (gameLastPlayedXml.LastPlayedList != null
                    && gameLastPlayedXml.LastPlayedList.Any())
                {
                    lastPlayedGames = (maxNumberOfEntries == 0)
                        ? gameLastPlayedXml.LastPlayedList
                            .OrderByDescending(g => g.LastPlayedDateTime)
                            .ToList()
                        : gameLastPlayedXml.LastPlayedList
                            .OrderByDescending(g => g.LastPlayedDateTime)
                            .Take(maxNumberOfEntries)
                            .ToList();
                }
            }

            return lastPlayedGames;
        }

        /// <summary>
        /// Maps each running process (Item1 path, Item2 process id) to a known game signature.
        /// First it looks up the user's lists by path, then by a name taken from the path. Failing
        /// both, it searches the master list and registers the game through AddDetectedGame.
        /// Processes matching none of these are left out. An exception ends the loop, and the
        /// matches gathered so far are still returned.
        /// </summary>
        public List<GameSignatureWithPid> GetRunningGames(string userId)
        {
            var gameSignatures = new List<GameSignatureWithPid>();
            var runningProcesses = GetRunningProcesses(userId);

            try
            {
                // The Mgl read lock is held for the whole loop because the fallback enumerates
                // MasterGameListDictionary.Values.
                storageLockMgl.EnterReadLock();

                foreach (var runningProcess in runningProcesses)
                {
                    // double check if there are game signatures that have this path

                    GameSignature gameSignature = GetGameSignature(Guid.Empty, userId, runningProcess.Item1);
                    if (gameSignature == null && runningProcesses.Count > 0)
                    {
                        gameSignature = GetGameSignatureByName(Guid.Empty, userId, getNameByPath(runningProcess.Item1));
                    }

                    if (gameSignature != null)
                    {
                        gameSignatures.Add(new GameSignatureWithPid
                        {
                            Pid = (uint)runningProcess.Item2,
                            Signature = gameSignature
                        });
                    }
                    else
                    {
                        // Takes the first master entry whose alternative exes, default exes or
                        // other default exes match the process path. When several entries match,
                        // dictionary enumeration order decides which one is used.
                        var matchingGameSig = MasterGameListDictionary.Values.FirstOrDefault(g =>
                            gameSignatureHelper.ContainsAlternativeExe(g, runningProcess.Item1) ||
                            gameSignatureHelper.DoesExeMatchDefaultExes(g, runningProcess.Item1) ||
                            gameSignatureHelper.DoesExeMatchOtherDefaultExes(g, runningProcess.Item1));

                        // The game is added to the result only when AddDetectedGame reports
                        // success. The signature is then fetched again by the master entry's GUID
                        // so the result holds the user-side copy.
                        if (matchingGameSig != null && AddDetectedGame(runningProcess.Item1, userId, Guid.Empty))
                        {
                            gameSignature = GetGameSignature(matchingGameSig.EntryGUID, userId);
                            gameSignatures.Add(new GameSignatureWithPid
                            {
                                Pid = (uint)runningProcess.Item2, Signature = gameSignature
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger?.Error("Error getting running games: " + e.Message, e);
            }
            finally
            {
                if (storageLockMgl.IsReadLockHeld) storageLockMgl.ExitReadLock();
            }

            return gameSignatures;
        }

        /// <summary>
        /// Runs the synchronous scan on a thread-pool thread. The task result is null when an
        /// exception escapes the scan and an empty list when no games matched.
        /// </summary>
        public async Task<List<GameSignatureWithPid>> GetRunningGamesAsync(string userId)
        {
            var gameSignatures = await Task.Run(() =>
            {
                List<GameSignatureWithPid> result;
                try
                {
                    result = GetRunningGames(userId);
                }
                catch (Exception e)
                {
                    LogMessageFormat("Error getting running games async: {0}", e.Message);
                    return null;
                }
                return result;
            });

            return gameSignatures;
        }

        /// <summary>
        /// Resolves the data folder for a user and always updates the shared field
        /// lastUserDataFolder to baseDataFolder combined with the safe user id. That folder is
        /// created through CreateDirectoryOrFile on every call. A per-user override from
        /// perUserDataFolders, keyed by the lowercased raw id, is used when present. A missing
        /// mapping, lock timeout or exception falls back to the default folder.
        /// </summary>
        public string GetUserFolder(string userId)
        {
            CreateDirectoryOrFile(false, Path.Combine(baseDataFolder, GetSafeUserId(userId)));
            lastUserDataFolder = Path.Combine(baseDataFolder, GetSafeUserId(userId));

            string path;

            if (!string.IsNullOrEmpty(userId))
            {
                var key = userId.ToLower();
                var gotAccess = false;

                try
                {
                    // The lock is skipped when this thread already holds it in any mode, so a call
                    // made while the mapping lock is held does not re-enter it. In that case
                    // gotAccess stays false and the default folder is used. TryEnterReadLock waits
                    // at most 10 ms.
                    if(!storageLockUserMapping.IsWriteLockHeld && !storageLockUserMapping.IsReadLockHeld && !storageLockUserMapping.IsUpgradeableReadLockHeld)
                        gotAccess = this.storageLockUserMapping.TryEnterReadLock(10);

                    if (!gotAccess || !perUserDataFolders.TryGetValue(key, out path))
                    {
                        path = lastUserDataFolder;
                    }
                }
                catch (Exception e)
                {
                    path = lastUserDataFolder;
                    LogMessage(string.Format("GetUserFolder threw an exception: {0}", e.Message));
                }
                finally
                {
                    // gotAccess makes sure only a lock taken by this call is released, not one the
                    // caller already held.
                    if (storageLockUserMapping.IsReadLockHeld && gotAccess) storageLockUserMapping.ExitReadLock();
                }
            }
            else
            {
                path = lastUserDataFolder;
            }

            return path;
        }

        /// <summary>
        /// Loads the user's encrypted list file, optionally prunes entries whose executables are
        /// gone, and stores the result in UserGameList. When pruning removes anything, the list is
        /// rewritten both encrypted and as plain XML at the rig path. Listeners are then notified.
        /// Returns null for an empty safe id, a missing or empty file, or any exception.
        /// </summary>
        public List<GameSignature> GetUserGameList(string userId, bool removeMissingGames = true)
        {
            var historyChanged = false;
            var safeUserId = GetSafeUserId(userId);

            if (string.IsNullOrEmpty(safeUserId))
            {
                return null;
            }

            List<GameSignature> gameList;
            GameSignatureList gameSignatureList = null;
            var writeXml = false;

            try
            {
                // A write lock is taken because this method can rewrite both files and always
                // replaces the dictionary entry.
                storageLockUgl.EnterWriteLock();

                var fileName = GetUserGameListPath(safeUserId);
                var fileNameRig = GetUserGameListRigPath(safeUserId);

                if (File.Exists(fileName))
                {
                    using (var aes = CreateAes())
                    {
                        gameSignatureList = serializers.CryptoXmlSerializer.DeserializePath<GameSignatureList>(aes, fileName, false);
                    }
                }
                else
                {
                    gameSignatureList = null;
                }

                if (gameSignatureList?.SignatureList != null)
                {
                    LogMessage("GetUserGameList...GS_SUCCESS");
                    // Iterating over a copied array lets entries be removed from SignatureList
                    // inside the loop without altering the collection being enumerated.
                    var allSig = new GameSignature[gameSignatureList.SignatureList.Count];
                    gameSignatureList.SignatureList.CopyTo(allSig);
                    if (removeMissingGames)
                    {
                        foreach (var gs in allSig)
                        {
                            // An entry is kept when LaunchExe names an existing file or folder,
                            // and removed here otherwise.
                            if (!File.Exists(gs.LaunchExe) && !Directory.Exists(gs.LaunchExe))
                            {
                                LogMessage("Game removed (no longer exists)..." + gs.DisplayName);
                                gameSignatureList.SignatureList.Remove(gs);
                                historyChanged = true;
                                continue;
                            }
                        }
                    }

                    if (historyChanged)
                    {
                        using (var aes = CreateAes())
                        {
                            serializers.CryptoXmlSerializer.Serialize(aes, gameSignatureList, fileName);
                        }

                        serializers.XmlSerializer.Serialize(gameSignatureList, fileNameRig);

                        writeXml = true;
                    }

                    gameList = gameSignatureList.SignatureList;
                }
                else
                {
                    gameList = null;
                }

                // Null is stored too when the file is missing or empty, so cached lookups see a
                // null entry and reload next time. On an exception this line is not reached and
                // the previous entry stays.
                UserGameList[safeUserId.ToLower()] = gameList;
            }
            catch (Exception e)
            {
                gameList = null;
                LogMessage(string.Format("GetUserGameList threw an exception: {0}", e.Message));
            }
            finally
            {
                if(storageLockUgl.IsWriteLockHeld) storageLockUgl.ExitWriteLock();
            }

            // Notification is sent after the write lock is released, so handlers can query the
            // user list without waiting on this lock.
            if (writeXml)
            {
                NotifyUserGameListXmlUpdated(gameSignatureList.SignatureList, safeUserId);
            }

            return gameList;
        }

        /// <summary>
        /// Returns the in-memory user list, falling back to GetUserGameList on a miss or a null
        /// entry. removeMissingGames applies only when that fallback runs, so a cached list is
        /// returned without pruning.
        /// </summary>
        public List<GameSignature> GetUserGameListCached(string userId, bool removeMissingGames = true)
        {
            var safeUserId = GetSafeUserId(userId);

            if (string.IsNullOrEmpty(safeUserId))
            {
                return null;
            }

            List<GameSignature> theCachedUserGameList;
            try
            {
                storageLockUgl.EnterReadLock();

                if (!UserGameList.TryGetValue(safeUserId.ToLower(), out theCachedUserGameList))
                {
                    theCachedUserGameList = null;
                }
            }
            catch (Exception e)
            {
                theCachedUserGameList = null;
                LogMessage(string.Format("GetUserGameList threw an exception: {0}", e.Message));
            }
            finally
            {
                // The read lock is released before the fallback, since GetUserGameList takes the
                // write lock on the same lock.
                if (storageLockUgl.IsReadLockHeld) storageLockUgl.ExitReadLock();
            }

            if (theCachedUserGameList == null)
            {
                // perhaps first query, so need to load from file. Will take a bit longer..
                theCachedUserGameList = GetUserGameList(userId, removeMissingGames);
            }

            return theCachedUserGameList;
        }

        public DateTime GetUserLastInteractTime(GameInfo gameInfo, string userId)
        {
            // Returns DateTime.MinValue when no settings record exists for the game.
            DateTime interactTime = new DateTime();

            GameSettings gameSettings = GetGameSettings(gameInfo, userId);
            if (gameSettings != null)
            {
                interactTime = gameSettings.ATT_UserLastInteractTime;
            }

            return interactTime;
        }

        public string GetUserLaunchParameters(GameInfo gameInfo, string userId)
        {
            // An empty string means no settings record. A record with null parameters returns null
            // instead.
            string launchParameters = string.Empty;

            var gameSettings = GetGameSettings(gameInfo, userId);
            if (gameSettings != null)
            {
                launchParameters = gameSettings.ATT_UserLaunchParams;
            }

            return launchParameters;
        }

        public int GetUserTotalGameplayCount(GameInfo gameInfo, string userId)
        {
            // A missing settings record reads as zero plays.
            int TotalPlayedCount = 0;

            GameSettings gameSettings = GetGameSettings(gameInfo, userId);

            if (gameSettings != null)
            {
                TotalPlayedCount = gameSettings.ATT_UserTotalGameplayCount;
            }

            return TotalPlayedCount;
        }

        public int GetUserTotalPlayedTime(GameInfo gameInfo, string userId)
        {
            // Unlike the play count, a missing settings record gives -1 rather than 0, so callers
            // can tell "no record" apart from zero time.
            int TotalPlayedTime = -1;

            GameSettings gameSettings = GetGameSettings(gameInfo, userId);

            if (gameSettings != null)
            {
                TotalPlayedTime = gameSettings.ATT_UserTotalPlayedTime;
            }

            return TotalPlayedTime;
        }

        public List<UwpAppInfo> GetUwpApps()
        {
            // Delegates to the UWP helper with this machine's SystemId and performs no caching
            // here.
            return uwpHelper.GetInstalledUwpApps(SystemId);
        }

        public string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetWorkingDirectory(GameInfo gameInfo, string userId)
        {
            string workingDirectory = string.Empty;

            var gameSettings = GetGameSettings(gameInfo, userId);
            if (gameSettings != null)
            {
                workingDirectory = gameSettings.ATT_WorkingDirectory;
            }

            return workingDirectory;
        }

        /// <summary>
        /// Returns the storage path for the chosen list, or just its file name when fullPath is
        /// false. For example, a path ending "\data\list.xml" gives "list.xml". userId is ignored
        /// for MASTER_LIST. An unknown list type throws ArgumentOutOfRangeException.
        /// </summary>
        public string GetXmlFilename(GameListType gameListType, bool fullPath, string userId)
        {
            string path;
            switch (gameListType)
            {
                case GameListType.MASTER_LIST:
                    path = masterGameListPath;
                    LogMessage("GetXmlFilename: " + path);
                    break;

                case GameListType.LOCAL_LIST:
                    path = GetLocalGameListPath(userId);
                    LogMessage("GetXmlFilename: " + path);
                    break;

                case GameListType.USER_LIST:
                    path = GetUserGameListPath(userId);
                    LogMessage("GetXmlFilename: " + path);
                    break;

                case GameListType.SETTINGS_LIST:
                    path = GetGameSettingsListPath(userId);
                    LogMessage("GetXmlFilename: " + path);
                    break;

                case GameListType.HISTORY_LIST:
                    path = GetGameHistoryListPath(userId);
                    LogMessage("GetXmlFilename: " + path);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("gameListType");
            }

            if (!fullPath)
            {
                return Path.GetFileName(path);
            }

            return path;
        }

        /// <summary>
        /// Returns the directory of the chosen list's file and logs the full file path. Unlike
        /// GetXmlFilename, an unknown list type does not throw but returns the initial empty
        /// string.
        /// </summary>
        public string GetXmlFolder(GameListType gameListType, string userId)
        {
            string path = string.Empty;
            string filepath;
            switch (gameListType)
            {
                case GameListType.MASTER_LIST:
                    path = Path.GetDirectoryName(masterGameListPath);
                    LogMessage("GetXmlFolder: MasterGameList.xml Path = " + masterGameListPath);
                    break;
                case GameListType.LOCAL_LIST:
                    filepath = GetLocalGameListPath(userId);
                    path = Path.GetDirectoryName(filepath);
                    LogMessage("GetXmlFolder: LocalGameList.xml Path = " + filepath);
                    break;
                case GameListType.USER_LIST:
                    filepath = GetUserGameListPath(userId);
                    path = Path.GetDirectoryName(filepath);
                    LogMessage("GetXmlFolder: UserGameList.xml Path = " + filepath);
                    break;
                case GameListType.SETTINGS_LIST:
                    filepath = GetGameSettingsListPath(userId);
                    path = Path.GetDirectoryName(filepath);
                    LogMessage("GetXmlFolder: GameSettingsList.xml Path = " + filepath);
                    break;

                case GameListType.HISTORY_LIST:
                    filepath = GetGameHistoryListPath(userId);
                    path = Path.GetDirectoryName(filepath);
                    LogMessage("GetXmlFolder: GameHistoryList.xml Path = " + filepath);
                    break;
            }

            return path;
        }
    }
}
