/*
 * Handles the write side of per-user game data: attribute settings, the in-memory settings cache,
 * interact times, last-played history, overlay sync across shared executables, and display icons.
 * Most setters read the current GameSettings or build a fresh one from the GameInfo, change one
 * field, and pass it to SetGameSettings with the matching attribute. SetGameSettings then copies
 * only that field into the stored entry, saves the AES-encrypted XML list and raises a
 * notification. Each store has its own reader-writer lock, and the two game-signature methods
 * release the local-list lock before taking the user-list lock. As a result, the code never nests
 * locks.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using Ixtelin.GameScannerCommon;
    using static Ixtelin.GameScannerCommon.Common;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        /// <summary>
        /// Sets game settings. This method serializes GameSettingsList 
        /// to disk and notifies clients the settings have changed.
        /// </summary>
        /// <param name="attribute">GameAttribute to set</param>
        /// <param name="newSettings">new set of GameSettings</param>
        /// <param name="signal">not used</param>
        /// <param name="userId">id of the user the settings belong to</param>
        /// <param name="notifySettingsChanged">defines if changes needs to be sent by signalR, default = true</param>
        /// <returns>GameScannerErrorCode</returns>
        public GameScannerErrorCode SetGameSettings(GameSignature.GameAttribute attribute, GameSettings newSettings, bool signal, string userId, bool notifySettingsChanged = true)
        {
            // Stays false only when the switch reaches its default branch. In that case nothing is
            // written to disk.
            bool atLeastOneFieldHasSource = false;
            // Rejects settings that carry none of the four identity fields (display name, entry
            // GUID, game id, launch exe). Without at least one of them, IsMatch has nothing to
            // find an existing entry by.
            if (string.IsNullOrEmpty(newSettings.INFO_DisplayName) &&
                newSettings.INFO_EntryGUID == Guid.Empty &&
                string.IsNullOrEmpty(newSettings.INFO_GameID) &&
                string.IsNullOrEmpty(newSettings.INFO_LaunchExe))
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            // Checked before any lock is taken, so a running scan rejects the call at once rather
            // than waiting.
            if (this.gameScannerState.IsScanning)
            {
                return GameScannerErrorCode.GS_SCAN_IN_PROGRESS;
            }

            // The safe id is used for the file path, the new list's owner and the notification, so
            // all three refer to the same user.
            string safeUserId = GetSafeUserId(userId);

            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_SUCCESS;
            // Declared outside the try so the notification after the finally block can use it. It
            // stays null if an exception occurs before an entry is found or created.
            GameSettings gameSettings = null;

            try
            {
                // The whole read-modify-write runs under the write lock. A second writer therefore
                // cannot load the file between this read and the save below and overwrite these
                // changes.
                this.storageLockGsl.EnterWriteLock();

                string filePath = GetGameSettingsListPath(safeUserId);

                GameSettingsList settingsList;

                // A missing file is treated the same as an empty store: settingsList stays null
                // and the else branch below creates a new list.
                if (File.Exists(filePath))
                {
                    using Aes aes = CreateAes();
                    // Each Aes instance from CreateAes is disposed right after its single read or
                    // write, so no cipher object is kept between calls.
                    settingsList = this.serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, filePath, false);
                }
                else
                {
                    settingsList = null;
                }

                if (settingsList != null)
                {
                    // The first stored entry that IsMatch accepts is the one updated. Any later
                    // duplicates are left unchanged.
                    gameSettings = settingsList.SettingsList.FirstOrDefault(gs => gs.IsMatch(newSettings));

                    if (gameSettings == null)
                    {
                        // A new entry gets only the identity fields through CopyInfo. The
                        // attribute value is copied by the switch below, the same as for an
                        // existing entry.
                        gameSettings = new GameSettings();
                        gameSettings.CopyInfo(newSettings);
                        settingsList.SettingsList.Add(gameSettings);
                    }
                }
                else
                {
                    // The list is created for the safe user id, which matches the path it will be
                    // saved to.
                    settingsList = new GameSettingsList(safeUserId);
                    gameSettings = new GameSettings();
                    gameSettings.CopyInfo(newSettings);
                    settingsList.SettingsList.Add(gameSettings);
                }

                // Copies only the fields belonging to the requested attribute, so other fields in
                // newSettings do not overwrite stored values. For example, HIDDEN_STATE with
                // ATT_IsHidden true and ATT_DisplayAlias "X" changes only the hidden flag.
                switch (attribute)
                {
                    case GameSignature.GameAttribute.ALIAS:
                        gameSettings.ATT_DisplayAlias = newSettings.ATT_DisplayAlias;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.FAVORITE_STATE:
                        gameSettings.ATT_IsFavorite = newSettings.ATT_IsFavorite;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.HIDDEN_STATE:
                        gameSettings.ATT_IsHidden = newSettings.ATT_IsHidden;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.OVERLAY_STATE:
                        // The overlay attribute carries both the global flag and the per-app flag,
                        // so both are copied together.
                        gameSettings.ATT_IsOverlayON = newSettings.ATT_IsOverlayON;
                        gameSettings.ATT_PerAppIsOverlayON = newSettings.ATT_PerAppIsOverlayON;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.HWBOOST_STATE:
                        gameSettings.ATT_IsHWBoostON = newSettings.ATT_IsHWBoostON;
                        atLeastOneFieldHasSource = true;
                        break;
                    // This is the only branch that changes an identity field on the stored entry.
                    // ALL leaves INFO_EntryGUID untouched.
                    case GameSignature.GameAttribute.ENTRY_GUID:
                        gameSettings.INFO_EntryGUID = newSettings.INFO_EntryGUID;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.WORKING_DIR:
                        gameSettings.ATT_WorkingDirectory = newSettings.ATT_WorkingDirectory;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.TOTAL_PLAYED_TIME:
                        gameSettings.ATT_UserTotalPlayedTime = newSettings.ATT_UserTotalPlayedTime;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.LAST_INTERACT_TIME:
                        gameSettings.ATT_UserLastInteractTime = newSettings.ATT_UserLastInteractTime;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.LAUNCH_PARAMS:
                        gameSettings.ATT_UserLaunchParams = newSettings.ATT_UserLaunchParams;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.TOTAL_GAMEPLAY_COUNT:
                        gameSettings.ATT_UserTotalGameplayCount = newSettings.ATT_UserTotalGameplayCount;
                        atLeastOneFieldHasSource = true;
                        break;
                    case GameSignature.GameAttribute.GAME_COLOR:
                        gameSettings.ATT_GameColor = newSettings.ATT_GameColor;
                        atLeastOneFieldHasSource = true;
                        break;
                    // Copies every ATT_ field but no INFO_ field. A full update therefore keeps
                    // the entry's identity as it was stored.
                    case GameSignature.GameAttribute.ALL:
                        gameSettings.ATT_DisplayAlias = newSettings.ATT_DisplayAlias;
                        gameSettings.ATT_WorkingDirectory = newSettings.ATT_WorkingDirectory;
                        gameSettings.ATT_UserTotalPlayedTime = newSettings.ATT_UserTotalPlayedTime;
                        gameSettings.ATT_IsFavorite = newSettings.ATT_IsFavorite;
                        gameSettings.ATT_IsHidden = newSettings.ATT_IsHidden;
                        gameSettings.ATT_IsOverlayON = newSettings.ATT_IsOverlayON;
                        gameSettings.ATT_PerAppIsOverlayON = newSettings.ATT_PerAppIsOverlayON;
                        gameSettings.ATT_IsHWBoostON = newSettings.ATT_IsHWBoostON;
                        gameSettings.ATT_UserLastInteractTime = newSettings.ATT_UserLastInteractTime;
                        gameSettings.ATT_UserLaunchParams = newSettings.ATT_UserLaunchParams;
                        gameSettings.ATT_UserTotalGameplayCount = newSettings.ATT_UserTotalGameplayCount;
                        gameSettings.ATT_GameColor = newSettings.ATT_GameColor;
                        atLeastOneFieldHasSource = true;
                        break;
                    // An unknown attribute leaves the file unchanged and returns GS_BAD_INFO. Any
                    // entry added to settingsList above stays in memory only.
                    default:
                        atLeastOneFieldHasSource = false;
                        errorCode = GameScannerErrorCode.GS_BAD_INFO;
                        LogMessage($"GS_SetGameSettings: Failed to save because of an unknown attribute - {attribute}");
                        break;
                }

                if (atLeastOneFieldHasSource)
                {
                    using Aes aes = CreateAes();
                    // Writes the whole list back, not just the changed entry, and overwrites the
                    // file at filePath.
                    this.serializers.CryptoXmlSerializer.Serialize(aes, settingsList, filePath);
                }
            }
            catch (Exception e)
            {
                // Any failure, whether reading, matching or writing, is reported as GS_FAILED and
                // logged.
                errorCode = GameScannerErrorCode.GS_FAILED;
                LogMessage($"SetGameSettings threw an exception: {e.Message}");
            }
            finally
            {
                // Checked so that, if EnterWriteLock itself threw, the method does not try to exit
                // a lock it never acquired.
                if (this.storageLockGsl.IsWriteLockHeld)
                {
                    this.storageLockGsl.ExitWriteLock();
                }
            }

            // Runs after the lock is released, and whatever errorCode holds. Callers can pass
            // false to save without sending a notification.
            if (notifySettingsChanged)
            {
                this.NotifyGameSettingsUpdated(gameSettings, safeUserId);
            }

            return errorCode;
        }

        /// <summary>
        /// Updates the in-memory per-user settings cache instead of the file. It applies the same
        /// identity check as SetGameSettings but has no scan check. When the cache has no entry for
        /// the user, nothing is stored, no notification is sent and GS_SUCCESS is returned.
        /// </summary>
        public GameScannerErrorCode SetGameSettingsCache(GameSettings newSettings, string userId)
        {
            if (string.IsNullOrEmpty(newSettings.INFO_DisplayName) &&
                newSettings.INFO_EntryGUID == Guid.Empty &&
                string.IsNullOrEmpty(newSettings.INFO_GameID) &&
                string.IsNullOrEmpty(newSettings.INFO_LaunchExe))
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            string safeUserId = GetSafeUserId(userId);

            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_SUCCESS;
            bool atLeastOneFieldHasSource = false;

            try
            {
                this.storageLockGsl.EnterWriteLock();

                // The notification below depends on this lookup succeeding, because that is the
                // only place atLeastOneFieldHasSource becomes true.
                if (this.gameSettingsListCache.TryGetValue(safeUserId, out GameSettingsList settingsList)) // Is thier a record for this user.
                {
                    atLeastOneFieldHasSource = true;
                    if (settingsList != null)
                    {
                        // Contains uses the list's equality for GameSettings, so an equal object
                        // already in the list is not added twice.
                        if (!settingsList.SettingsList.Contains(newSettings))
                        {
                            settingsList.SettingsList.Add(newSettings);
                        }
                    }
                    else
                    {
                        settingsList = new GameSettingsList(safeUserId);
                        settingsList.SettingsList.Add(newSettings);
                        this.gameSettingsListCache.Add(safeUserId, settingsList);
                    }
                }
            }
            catch (Exception e)
            {
                errorCode = GameScannerErrorCode.GS_FAILED;
                LogMessage($"SetGameSettingsCache threw an exception: {e.Message}");
            }
            finally
            {
                if (this.storageLockGsl.IsWriteLockHeld)
                {
                    this.storageLockGsl.ExitWriteLock();
                }
            }

            // Notifies with newSettings itself, outside the lock.
            if (atLeastOneFieldHasSource)
            {
                this.NotifyGameSettingsUpdated(newSettings, safeUserId);
            }

            return errorCode;
        }

        public GameScannerErrorCode SetHiddenState(GameInfo gameInfo, bool newState, string userId)
        {
            // Uses the stored settings when they exist, otherwise a fresh object built from
            // gameInfo. SetGameSettings then copies only the hidden flag into the stored entry.
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_IsHidden = newState;
            return this.SetGameSettings(GameSignature.GameAttribute.HIDDEN_STATE, gameSettings, true, userId);
        }

        public GameScannerErrorCode SetHWBoostState(GameInfo gameInfo, bool newState, string userId)
        {
            // Same fetch-or-create pattern as SetHiddenState. Only ATT_IsHWBoostON is copied by
            // the HWBOOST_STATE branch.
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_IsHWBoostON = newState;
            return this.SetGameSettings(GameSignature.GameAttribute.HWBOOST_STATE, gameSettings, true, userId);
        }

        /// <summary>
        /// Sets the interact time.
        /// </summary>
        public GameScannerErrorCode SetInteractTime(GameInfo gameInfo, DateTime dateTime, string userId)
        {
            // Stays GS_GAME_NOT_FOUND unless the game is found in the local list or the user list
            // and saved. An exception is logged without changing it.
            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_GAME_NOT_FOUND;
            string safeUserId = GetSafeUserId(userId);

            // An empty GameInfo could not be matched against any signature, so the call returns
            // before taking a lock.
            if (gameInfo.IsNullOrEmptyInfo())
            {
                LogMessage("SetInteractTime " + GameScannerErrorCode.GS_BAD_INFO);
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            GameSignature gameSignature = null;
            bool isUser = false;

            try
            {
                this.storageLockLgl.EnterWriteLock();

                // Look for the game in the AEM local game list
                if (!this.localGameLists.TryGetValue(safeUserId.ToLower(), out List<GameSignature> gameSignatures))
                {
                    gameSignatures = new List<GameSignature>();
                }

                if (gameSignatures == null)
                {
                    gameSignatures = new List<GameSignature>();
                }

                // The first signature that gameSignatureHelper.IsMatch accepts is updated. The
                // whole list is then saved, including every other signature unchanged.
                gameSignature = gameSignatures.FirstOrDefault(s => this.gameSignatureHelper.IsMatch(s, gameInfo));

                if (gameSignature != null) // GameSignature found, change the last time played game and serialize to local game list
                {
                    gameSignature.LastInteractTime = dateTime;
                    GameSignatureList signatureList = new GameSignatureList(safeUserId, gameSignatures);

                    string localGameListPath = GetLocalGameListPath(safeUserId);
                    string localGameListRigPath = GetLocalGameListRigPath(safeUserId);

                    using (Aes aes = CreateAes())
                    {
                        // Overwrites the local game list file with all signatures for this user,
                        // carrying the new LastInteractTime.
                        this.serializers.CryptoXmlSerializer.Serialize(aes, signatureList, localGameListPath);
                    }
                    errorCode = GameScannerErrorCode.GS_SUCCESS;
                }

                // Released before notifying and before any attempt on the user-list lock, so both
                // locks are never held at once. The finally block's IsWriteLockHeld check then
                // skips a second exit.
                this.storageLockLgl.ExitWriteLock();

                if (gameSignature != null)
                {
                    // Local-list subscribers are told which property changed through its name.
                    this.NotifyLocalGameSignatureUpdated(gameSignature, nameof(gameSignature.LastInteractTime));
                }

                // The user game list is searched only when the local list had no match. A game
                // present in both lists has only its local entry updated.
                if (gameSignature == null)
                {
                    // Look for the game in the AEM user game list
                    this.storageLockUgl.EnterWriteLock();
                    if (!this.UserGameList.TryGetValue(safeUserId.ToLower(), out gameSignatures))
                    {
                        gameSignatures = new List<GameSignature>();
                    }

                    if (gameSignatures == null)
                    {
                        gameSignatures = new List<GameSignature>();
                    }

                    gameSignature = gameSignatures.FirstOrDefault(s => this.gameSignatureHelper.IsMatch(s, gameInfo));

                    if (gameSignature != null) // GameSignature found, change the last time played game and serialize to user game list
                    {
                        // Marks the hit as a user-list match so that the user-list notification is
                        // sent after the finally block.
                        isUser = true;

                        gameSignature.LastInteractTime = dateTime;
                        GameSignatureList signatureList = new GameSignatureList(safeUserId, gameSignatures);

                        string userGameListPath = GetUserGameListPath(safeUserId);
                        string userGameListRigPath = GetUserGameListRigPath(safeUserId);

                        using (Aes aes = CreateAes())
                        {
                            // Saves the user game list the same way the local list is saved above,
                            // but to the user-list path.
                            this.serializers.CryptoXmlSerializer.Serialize(aes, signatureList, userGameListPath);
                        }
                        errorCode = GameScannerErrorCode.GS_SUCCESS;
                    }
                }
            }
            catch (Exception e)
            {
                LogMessage($"SetInteractTime threw an exception: {e.Message}");
            }
            finally
            {
                // Each lock is released here only if still held. This covers an exception thrown
                // between entering a lock and its explicit exit.
                if (this.storageLockLgl.IsWriteLockHeld)
                {
                    this.storageLockLgl.ExitWriteLock();
                }

                if (this.storageLockUgl.IsWriteLockHeld)
                {
                    this.storageLockUgl.ExitWriteLock();
                }
            }

            // Sent outside every lock. gameSignature is non-null here because isUser is set only
            // after a user-list match.
            if (isUser)
            {
                this.NotifyUserGameSignatureUpdated(gameSignature, nameof(gameSignature.LastInteractTime));
            }

            return errorCode;
        }

        /// <summary>
        /// Records a play in the per-user history file, then updates the interact time through
        /// SetInteractTime. It returns GS_SUCCESS even when an exception is logged, and the result
        /// of SetInteractTime is not checked.
        /// </summary>
        public GameScannerErrorCode SetLastPlayedGame(GameInfo gameInfo, DateTime dateTime, string userId)
        {
            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_SUCCESS;

            try
            {
                // The history file has its own lock, separate from the game-list locks that
                // SetInteractTime takes later.
                this.storageLockGhl.EnterWriteLock();

                // The history path is built from userId as passed, without GetSafeUserId.
                string filePath = GetGameHistoryListPath(userId);

                GameLastPlayedList lastPlayedList;

                if (File.Exists(filePath))
                {
                    using Aes aes = CreateAes();
                    lastPlayedList = this.serializers.CryptoXmlSerializer.DeserializePath<GameLastPlayedList>(aes, filePath, false);
                }
                else
                {
                    lastPlayedList = null;
                }

                if (lastPlayedList != null)
                {
                    // An existing entry for the game only has its timestamp moved. Otherwise a new
                    // entry with this GameInfo is appended.
                    GameLastPlayedInfo lastPlayedInfo = lastPlayedList.LastPlayedList.FirstOrDefault(g => g.IsMatch(gameInfo));

                    if (lastPlayedInfo == null)
                    {
                        lastPlayedInfo = new GameLastPlayedInfo();
                        lastPlayedInfo.GameInfo = gameInfo;
                        lastPlayedInfo.LastPlayedDateTime = dateTime;
                        lastPlayedList.LastPlayedList.Add(lastPlayedInfo);
                    }
                    else
                    {
                        lastPlayedInfo.LastPlayedDateTime = dateTime;
                    }
                }
                else
                {
                    lastPlayedList = new GameLastPlayedList();
                    GameLastPlayedInfo lastPlayedInfo = new GameLastPlayedInfo();
                    lastPlayedInfo.GameInfo = gameInfo;
                    lastPlayedInfo.LastPlayedDateTime = dateTime;
                    lastPlayedList.LastPlayedList.Add(lastPlayedInfo);
                }

                // The machine identity and the ordering are refreshed on every save, whether the
                // list was loaded from disk or newly created.
                lastPlayedList.MachineId = this.MachineId;
                lastPlayedList.MachineName = Environment.MachineName;
                lastPlayedList.OrderLastPlayedList();

                using (Aes aes = CreateAes())
                {
                    this.serializers.CryptoXmlSerializer.Serialize(aes, lastPlayedList, filePath);
                }
            }
            catch (Exception e)
            {
                LogMessage($"SetLastPlayedGame threw an exception: {e.Message}");
            }
            finally
            {
                if (this.storageLockGhl.IsWriteLockHeld)
                {
                    this.storageLockGhl.ExitWriteLock();
                }
            }

            // Called after the history lock is released, so the history lock is never held while
            // SetInteractTime takes the game-list locks.
            this.SetInteractTime(gameInfo, dateTime, userId);

            return errorCode;
        }

        /// <summary>
        /// Sets the local list. This function can be called by noticiation management.
        /// </summary>
        /// <param name="gameSignatures">The game signatures.</param>
        /// <param name="userId">Must be null for local games.</param>
        public void SetLocalGameList(List<GameSignature> gameSignatures, string userId)
        {
            // Replaces the whole cached list for the user. The key is lower-cased so that
            // SetInteractTime and UpdateDisplayIcon, which also lower-case, find it.
            string safeUserId = GetSafeUserId(userId);

            try
            {
                this.storageLockLgl.EnterWriteLock();
                // The indexer adds a new key or overwrites an existing one. A null list is stored
                // as given, and readers in this class treat it as empty.
                this.localGameLists[safeUserId.ToLower()] = gameSignatures;
            }
            catch (Exception e)
            {
                LogMessage($"GetLocalGameList threw an exception: {e.Message}");
            }
            finally
            {
                if (this.storageLockLgl.IsWriteLockHeld)
                {
                    this.storageLockLgl.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Saves the overlay flag for the matched game first. Then, when more than one stored
        /// settings entry has the same launch executable, it brings each of them to the same state.
        /// Only the first save's result is returned.
        /// </summary>
        public GameScannerErrorCode SetOverlayState(GameInfo gameInfo, bool newState, string userId, string appName)
        {
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            // SetIsOverlayOn receives appName so the per-app flag can be set. Both overlay fields
            // are then copied by the OVERLAY_STATE branch.
            gameSettings.SetIsOverlayOn(appName, newState);
            GameScannerErrorCode errorCode = this.SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, gameSettings, true, userId);

            // Compares launch executables case-insensitively under the current culture, and skips
            // entries without one. For example, two entries both launching "Game.exe" and
            // "game.exe" are grouped together.
            var moreGameSettings = this.GetGameSettings(gameInfo, userId, g => !string.IsNullOrEmpty(g.INFO_LaunchExe) &&
                g.INFO_LaunchExe.Equals(gameInfo.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase));
            // With a single match there is nothing else to sync. With two, each entry whose
            // overlay flag for appName differs from newState is updated and saved separately, and
            // those results are ignored.
            if (moreGameSettings.Count > 1)
            {
                foreach (var settings in moreGameSettings)
                {
                    if (settings.GetIsOverlayOn(appName) != newState)
                    {
                        settings.SetIsOverlayOn(appName, newState);
                        this.SetGameSettings(GameSignature.GameAttribute.OVERLAY_STATE, settings, true, userId);
                    }
                }
            }

            return errorCode;
        }

        public GameScannerErrorCode SetUserLastInteractTime(GameInfo gameInfo, DateTime dateTime, string userId)
        {
            // Forwards with notification turned on.
            return this.SetUserLastInteractTime(gameInfo, dateTime, userId, true);
        }

        public GameScannerErrorCode SetUserLastInteractTime(GameInfo gameInfo, DateTime dateTime, string userId, bool notifySettingsChanged)
        {
            // Fetch-or-create, then only ATT_UserLastInteractTime is copied by the
            // LAST_INTERACT_TIME branch.
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_UserLastInteractTime = dateTime;
            return this.SetGameSettings(GameSignature.GameAttribute.LAST_INTERACT_TIME, gameSettings, true, userId, notifySettingsChanged);
        }

        public GameScannerErrorCode SetUserLaunchParameters(GameInfo gameInfo, string newLaunchParams, string userId)
        {
            // An empty string is stored as given. Only ATT_UserLaunchParams is copied into the
            // stored entry.
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_UserLaunchParams = newLaunchParams;
            return this.SetGameSettings(GameSignature.GameAttribute.LAUNCH_PARAMS, gameSettings, true, userId);
        }

        /// <summary>
        /// Sets the user total gameplay count.
        /// </summary>
        /// <param name="gameInfo">The game information.</param>
        /// <param name="count">The gameplay count.</param>
        /// <param name="userId">The user id.</param>
        public GameScannerErrorCode SetUserTotalGameplayCount(GameInfo gameInfo, int count, string userId)
        {
            return this.SetUserTotalGameplayCount(gameInfo, count, userId, true);
        }

        /// <summary>
        /// Sets the user total gameplay count.
        /// </summary>
        /// <param name="gameInfo">The game information.</param>
        /// <param name="count">The gameplay count.</param>
        /// <param name="userId">The user id.</param>
        /// <param name="notifySettingsChanged">whether to notify setting changes</param>
        public GameScannerErrorCode SetUserTotalGameplayCount(GameInfo gameInfo, int count, string userId, bool notifySettingsChanged)
        {
            // The count is stored as given, with no range check. Only ATT_UserTotalGameplayCount
            // is copied into the stored entry.
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_UserTotalGameplayCount = count;
            return this.SetGameSettings(GameSignature.GameAttribute.TOTAL_GAMEPLAY_COUNT, gameSettings, true, userId, notifySettingsChanged);
        }

        public GameScannerErrorCode SetUserTotalPlayedTime(GameInfo gameInfo, int minutes, string userId)
        {
            // The value passed in is forwarded unchanged, with notification turned on.
            return this.SetUserTotalPlayedTime(gameInfo, minutes, userId, true);
        }

        public GameScannerErrorCode SetUserTotalPlayedTime(GameInfo gameInfo, int seconds, string userId, bool notifySettingsChanged)
        {
            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            // The value is stored as given in ATT_UserTotalPlayedTime, with no unit conversion.
            gameSettings.ATT_UserTotalPlayedTime = seconds;
            return this.SetGameSettings(GameSignature.GameAttribute.TOTAL_PLAYED_TIME, gameSettings, true, userId, notifySettingsChanged);
        }

        public GameScannerErrorCode SetWorkingDirectory(GameInfo gameInfo, string workingDirectory, string userId)
        {
            // The directory must exist when the call is made. Directory.Exists returns false for
            // null or empty paths, so those are rejected with GS_BAD_INFO.
            if (!Directory.Exists(workingDirectory))
            {
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            GameSettings gameSettings = this.GetGameSettings(gameInfo, userId) ?? new GameSettings(gameInfo);
            gameSettings.ATT_WorkingDirectory = workingDirectory;
            return this.SetGameSettings(GameSignature.GameAttribute.WORKING_DIR, gameSettings, true, userId);
        }

        /// <summary>
        /// Detaches OnMglFileChanged from both the Created and Changed events. Once detached, later
        /// changes to the master game list file no longer reach this manager.
        /// </summary>
        public void Unregister()
        {
            this.logger?.Debug("Unsubscribing from file watcher");
            if (this.masterGameListFileSystemWatcher != null)
            {
                this.masterGameListFileSystemWatcher.Created -= this.OnMglFileChanged;
                this.masterGameListFileSystemWatcher.Changed -= this.OnMglFileChanged;
            }
        }

        /// <summary>
        /// Follows the same search order as SetInteractTime: the local list first, then the user
        /// list only when there was no local match. In either list the signature is saved only if
        /// the icon extractor reports success for the given path.
        /// </summary>
        public GameScannerErrorCode UpdateDisplayIcon(GameInfo gameInfo, string path, string userId)
        {
            GameScannerErrorCode errorCode = GameScannerErrorCode.GS_GAME_NOT_FOUND;
            string safeUserId = GetSafeUserId(userId);

            if (gameInfo.IsNullOrEmptyInfo())
            {
                LogMessage("UpdateDisplayIcon " + GameScannerErrorCode.GS_BAD_INFO);
                return GameScannerErrorCode.GS_BAD_INFO;
            }

            GameSignature gameSignature = null;
            bool isUser = false;

            try
            {
                this.storageLockLgl.EnterWriteLock();

                // Look for the game in the AEM local game list
                if (!this.localGameLists.TryGetValue(safeUserId.ToLower(), out List<GameSignature> gameSignatures))
                {
                    gameSignatures = new List<GameSignature>();
                }

                if (gameSignatures == null)
                {
                    gameSignatures = new List<GameSignature>();
                }

                gameSignature = gameSignatures.FirstOrDefault(s => this.gameSignatureHelper.IsMatch(s, gameInfo));

                // A matched signature whose icon extraction returns false is not saved and keeps
                // GS_GAME_NOT_FOUND. It is also not searched for in the user list, because
                // gameSignature is already non-null.
                if (gameSignature != null && this.iconExtractorFacade.ExtractIconDisplayPath(gameSignature, this.GetIconFolder(safeUserId), path))
                {
                    // Here isUser flags a successful local update for the local notification. It
                    // is reset below so the user-list notification is not sent for a local hit.
                    isUser = true;
                    GameSignatureList signatureList = new GameSignatureList(safeUserId, gameSignatures);

                    string localGameListPath = GetLocalGameListPath(safeUserId);
                    string localGameListRigPath = GetLocalGameListRigPath(safeUserId);

                    using (Aes aes = CreateAes())
                    {
                        this.serializers.CryptoXmlSerializer.Serialize(aes, signatureList, localGameListPath);
                    }
                    errorCode = GameScannerErrorCode.GS_SUCCESS;
                }

                // Released before the local notification and before the user-list lock is taken,
                // so the two locks are never held together.
                this.storageLockLgl.ExitWriteLock();

                if (isUser)
                {
                    this.NotifyLocalGameSignatureUpdated(gameSignature, nameof(gameSignature.DisplayIconPath));
                }

                // Without this reset, a local success would also trigger the user-list
                // notification after the finally block.
                isUser = false;
                if (gameSignature == null)
                {
                    // Look for the game in the AEM user game list
                    this.storageLockUgl.EnterWriteLock();
                    if (!this.UserGameList.TryGetValue(safeUserId.ToLower(), out gameSignatures))
                    {
                        gameSignatures = new List<GameSignature>();
                    }

                    if (gameSignatures == null)
                    {
                        gameSignatures = new List<GameSignature>();
                    }

                    gameSignature = gameSignatures.FirstOrDefault(s => this.gameSignatureHelper.IsMatch(s, gameInfo));

                    // The icon folder comes from the safe user id, the same one used for the list
                    // path.
                    if (gameSignature != null && this.iconExtractorFacade.ExtractIconDisplayPath(gameSignature, this.GetIconFolder(safeUserId), path))
                    {
                        isUser = true;

                        GameSignatureList signatureList = new GameSignatureList(safeUserId, gameSignatures);

                        string userGameListPath = GetUserGameListPath(safeUserId);
                        string userGameListRigPath = GetUserGameListRigPath(safeUserId);

                        using (Aes aes = CreateAes())
                        {
                            this.serializers.CryptoXmlSerializer.Serialize(aes, signatureList, userGameListPath);
                        }
                        errorCode = GameScannerErrorCode.GS_SUCCESS;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike SetInteractTime, an exception here is reported as GS_FAILED.
                errorCode = GameScannerErrorCode.GS_FAILED;
                LogMessage($"UpdateDisplayIcon threw an exception: {e.Message}");
            }
            finally
            {
                if (this.storageLockLgl.IsWriteLockHeld)
                {
                    this.storageLockLgl.ExitWriteLock();
                }

                if (this.storageLockUgl.IsWriteLockHeld)
                {
                    this.storageLockUgl.ExitWriteLock();
                }
            }

            // Sent only for a successful user-list update, outside every lock.
            if (isUser)
            {
                this.NotifyUserGameSignatureUpdated(gameSignature, nameof(gameSignature.DisplayIconPath));
            }

            return errorCode;
        }

        /// <summary>
        /// Applies alias, overlay and launch parameters in that order, stopping at the first result
        /// that is not GS_SUCCESS. Later settings are then left unchanged.
        /// </summary>
        public GameScannerErrorCode UpdateGameParameters(GameInfo gameInfo, string newAlias, string newLaunchParams, bool newOverlayState, string userId, string appName)
        {
            GameScannerErrorCode res = GameScannerErrorCode.GS_SUCCESS;
            // A null or empty alias skips the alias step, so res stays GS_SUCCESS and the overlay
            // step still runs.
            if (!string.IsNullOrEmpty(newAlias))
            {
                res = this.SetAlias(gameInfo, newAlias, userId);
            }

            if (res == GameScannerErrorCode.GS_SUCCESS)
            {
                // The overlay state is always applied once the alias step succeeded or was
                // skipped, because a bool cannot be omitted.
                res = this.SetOverlayState(gameInfo, newOverlayState, userId, appName);
            }

            // Only null skips the launch parameters. An empty string is passed on and stored,
            // clearing any earlier value; for example, newLaunchParams "" replaces "-windowed"
            // with "".
            if (newLaunchParams != null && res == GameScannerErrorCode.GS_SUCCESS)
            {
                res = this.SetUserLaunchParameters(gameInfo, newLaunchParams, userId);
            }

            return res;
        }
    }
}
