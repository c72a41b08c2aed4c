/*
 * Sets up the master game list and answers per-user queries about game settings, colors, play
 * history and signatures. Configure finds the master list XML, or restores it from the copy beside
 * the executing assembly, then rebuilds a GUID-keyed dictionary under the MGL write lock and
 * merges in the embedded internal scan list. After that it starts a file watcher and upgrades the
 * last user's data. The settings readers use the in-memory cache while a scan is running and
 * decrypt the settings file otherwise, each behind its own reader-writer lock. Color lookups fill
 * a missing color from the game's icon and save it back, and signature lookups search the local
 * game list before the user game list.
 */
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixtelin.GameManagerServiceLib
{
	public partial class GameListAndSettingsManager : IGameListAndSettingsManager
	{
		/// <summary>
		/// Returns the first failing code it meets, and GS_SUCCESS only when the master list exists
		/// and holds at least one signature. lastUserId changes only for a non-empty sanitized id,
		/// so a call with an empty id keeps the previous user for the upgrade at the end.
		/// </summary>
		public GameScannerErrorCode Configure(string userId)
		{
			// The id is sanitized before any of the per-user path builders below receive it.
			userId = userId.FixPathTraversal();
			if (!string.IsNullOrEmpty(userId))
			{
				lastUserId = userId;
			}
			GameScannerErrorCode gameScannerErrorCode = GameScannerErrorCode.GS_SUCCESS;
			// A list already at the default path is used as is; otherwise a copy is attempted from
			// the installation directory before giving up.
			if (File.Exists(masterGameListDefaultPath))
			{
				masterGameListPath = masterGameListDefaultPath;
				LogMessage("Use hardcoded MasterGameListPath");
			}
			else
			{
				// Unable to find MasterGameList in Application Support folder
				// Try to copy from default location
				string path = Path.Combine(GetExecutingAssemblyDirectory(), "MasterGameList.xml");
				// Copy failures are only logged; the File.Exists check after this block decides
				// whether Configure fails.
				try
				{
					// Make sure the folders exist before attempting to copy
					CreateDirectoryOrFile(false, Path.Combine(GMSUtil.GetUserApplicationSupportDirectory(), @"Ixtelin/GameManager3"));
					if (File.Exists(path))
					{
						// Overwrite is true, so a stale or partial file at the default path is
						// replaced.
						File.Copy(path, masterGameListDefaultPath, true);
					}
				}
				catch (Exception ex)
				{
					LogMessageFormat("Master List not found, failed to copy backup: {0}", new object[] { ex });
				}

				// The default path is checked again, so success here depends only on whether the
				// copy produced the file.
				if (File.Exists(masterGameListDefaultPath))
				{
					masterGameListPath = masterGameListDefaultPath;
					LogMessage("Use hardcoded MasterGameListPath");
				}
				else
				{
					LogMessage("Master List not found");
					gameScannerErrorCode = GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
				}
			}
			// An early return here skips the path logging, the process manager refresh and all
			// parsing.
			if (gameScannerErrorCode != GameScannerErrorCode.GS_SUCCESS)
			{
				return gameScannerErrorCode;
			}
			// These paths are expanded only so the log shows real locations; nothing else in
			// Configure uses them.
			string localGameListPath = ExpandPath(GetLocalGameListPath(userId));
			string localGameListRigPath = ExpandPath(GetLocalGameListRigPath(userId));
			string userGameListPath = ExpandPath(GetUserGameListPath(userId));
			string userGameListRigPath = ExpandPath(GetUserGameListRigPath(userId));
			LogMessage("MasterGameList Path = " + ExpandPath(masterGameListPath));
			LogMessage("LocalGameList Path = " + localGameListPath);
			LogMessage("LocalGameListRig Path = " + localGameListRigPath);
			LogMessage("UserGameList Path = " + userGameListPath);
			LogMessage("UserGameListRig Path = " + userGameListRigPath);
			LogMessage("GameSettingsList Path = " + ExpandPath(GetGameSettingsListPath(userId)));
			LogMessage("GameHistoryList Path = " + ExpandPath(GetGameHistoryListPath(userId)));
			gameProcessManager.RefreshGameList();

			// A null list, or one with no signatures, counts as corrupted: it is replaced from the
			// installation copy once and loaded again, and a second failure falls through to the
			// error codes below.
			var masterGameList = GetMasterGameList();
			if (masterGameList == null || masterGameList.SignatureList.Count == 0)
			{
				//the MGL in Application Support is corrupted
				//Fall back to the one in our installation directory.
				LogMessage("Master Game List corrupted, copying back up");
				// Try to copy from default location
				string path = Path.Combine(GetExecutingAssemblyDirectory(), "MasterGameList.xml");
				try
				{
					if (File.Exists(path))
					{
						File.Copy(path, masterGameListDefaultPath, true);
					}
				}
				catch (Exception ex)
				{
					LogMessageFormat("Master List not found, failed to copy backup: {0}", new object[] { ex });
				}
				masterGameList = GetMasterGameList();
			}

			if (masterGameList != null)
			{
				masterGameListInfo = masterGameList.Info;
				// The version becomes an empty string when the list has no Info block.
				masterGameListVersion = (masterGameListInfo != null) ? masterGameListInfo.Version : string.Empty;
				LogMessage("MGL version = " + masterGameListVersion);
				if (masterGameList.SignatureList.Count != 0)
				{
					try
					{
						// MasterGameListDictionary and internalGameSignatures are both replaced
						// while the MGL write lock is held.
						storageLockMgl.EnterWriteLock();
						// Grouping by EntryGUID lets ToDictionary keep the first entry of each
						// group instead of throwing. For example, three signatures where two share
						// a GUID give two groups, a warning, and a dictionary of two entries.
						var duplicates = (from g in masterGameList.SignatureList
										  group g by g.EntryGUID into g
										  select g).ToList();
						if (duplicates.Any(g => g.Count() > 1))
						{
							logger.Warn("There are duplicate Entry Guids in the MGL");
						}
						MasterGameListDictionary = duplicates.ToDictionary(keySelector: g => g.First().EntryGUID, elementSelector: g => g.First());

						// The internal scan list comes from an embedded resource string, not from
						// a file on disk.
						GameSignatureList internalGameSignatureList =
							serializers.XmlSerializer.DeserializeString<GameSignatureList>(Resources.InternalScanList, false);
						if (internalGameSignatureList != null && internalGameSignatureList.SignatureList != null)
						{
							internalGameSignatures =
								(from g in internalGameSignatureList.SignatureList
								 group g by g.EntryGUID into g
								 select g).ToDictionary(keySelector: g => g.First().EntryGUID, elementSelector: g => g.First());
							// Internal signatures only fill GUIDs that the master list lacks, so a
							// master list entry always wins over an internal one with the same
							// GUID.
							foreach (GameSignature gs in internalGameSignatureList.SignatureList)
							{
								if (!MasterGameListDictionary.ContainsKey(gs.EntryGUID))
								{
									MasterGameListDictionary.Add(gs.EntryGUID, gs);
								}
							}
						}
					}
					catch (Exception e)
					{
						// Errors while building the dictionaries are logged and leave
						// gameScannerErrorCode at success.
						logger?.Error("Error reading MGL: " + e.Message, e);
					}
					finally
					{
						// The IsWriteLockHeld check keeps finally from exiting a lock that
						// EnterWriteLock never took.
						if (storageLockMgl.IsWriteLockHeld)
						{
							storageLockMgl.ExitWriteLock();
						}
					}
				}
				else
				{
					LogMessage("No game found in the local MasterGameList!!");
					gameScannerErrorCode = GameScannerErrorCode.GS_MASTER_LIST_EMPTY;
				}
			}
			else
			{

				LogMessage("No MasterGameList found locally!! ");
				gameScannerErrorCode = GameScannerErrorCode.GS_MASTER_LIST_NOT_FOUND;
			}

			if (gameScannerErrorCode != GameScannerErrorCode.GS_SUCCESS)
			{
				return gameScannerErrorCode;
			}
			// The watcher is set on the list's directory and filtered to the master list file
			// name.
			FileWatcherInit(Path.GetDirectoryName(masterGameListPath), "MasterGameList.xml");
			masterGameListWriteTime = File.GetLastWriteTime(masterGameListPath);
			// The upgrade runs for the user id from this call or, failing that, from an earlier
			// call.
			if (!string.IsNullOrEmpty(lastUserId))
			{
				UpgradeGameListData(lastUserId);
			}

			return gameScannerErrorCode;
		}

		/// <summary>
		/// CurrentScanningGamesListInitialize must run first, because CurrentScanningGamesListClear
		/// sets the dictionary to null. TryAdd keeps the first signature stored for a GUID and
		/// ignores later duplicates.
		/// </summary>
		public void CurrentScanningGamesListAdd(GameSignature gameSignature)
		{
			currentScanningGames.TryAdd(gameSignature.EntryGUID, gameSignature);
		}

		public void CurrentScanningGamesListClear()
		{
			// The field is set to null rather than emptied; GetGameColor and GetGameRender test
			// for null and then use GetGameSignature instead.
			currentScanningGames = null;
		}

		public void CurrentScanningGamesListInitialize()
		{
			currentScanningGames = new ConcurrentDictionary<Guid, GameSignature>();
		}

		/// <summary>
		/// Returns the input unchanged when it is null or empty, or when ExpandVariables throws.
		/// </summary>
		public string ExpandPath(string inPath)
		{
			var outPath = inPath;
			try
			{
				if (!string.IsNullOrEmpty(inPath))
				{
					outPath = ExpandVariables(inPath);
				}
			}
			catch (Exception)
			{
				// Ignore
			}
			return outPath;
		}

		/// <summary>
		/// Only cached settings with an empty color whose GUID is in gamesList get a computed
		/// color. The cached objects are changed in place under the GSL write lock, and nothing is
		/// written to disk here.
		/// </summary>
		public void FixGameSettingsCacheColors(string userId, IDictionary<Guid, GameSignature> gamesList)
		{
			string cacheKey = GetSafeUserId(userId);
			try
			{
				storageLockGsl.EnterWriteLock();
				if (gameSettingsListCache.TryGetValue(cacheKey, out GameSettingsList gameSettingsListFromCache))
				{
					var cache = gameSettingsListFromCache.SettingsList.Where(g => string.IsNullOrEmpty(g.ATT_GameColor));
					foreach (GameSettings g in cache)
					{
						if (gamesList.TryGetValue(g.INFO_EntryGUID, out GameSignature gs))
						{
							// Determine the color of the game
							string gameColor = ExtractBackgroundColor(gs.DisplayIconPath);
							g.ATT_GameColor = gameColor;
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogMessage($"FixGameSettingsCacheColors threw an exception: {ex.Message}");
			}
			finally
			{
				if (storageLockGsl.IsWriteLockHeld)
				{
					storageLockGsl.ExitWriteLock();
				}
			}
		}

		/// <summary>
		/// Returns an empty string when no settings match; a matched entry's alias is returned as
		/// stored.
		/// </summary>
		public string GetAlias(GameInfo gameInfo, string userId)
		{
			GameSettings gameSettings = GetGameSettings(gameInfo, userId);
			if (gameSettings != null)
			{
				return gameSettings.ATT_DisplayAlias;
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns the field itself, so callers share the set the manager holds.
		/// </summary>
		public HashSet<string> GetBlackList()
		{
			return blackListedExes;
		}

		/// <summary>
		/// The list is copied under the user-mapping read lock, and finally releases the lock
		/// before the copy reaches the caller. On an exception the result is an empty list.
		/// </summary>
		public IEnumerable<string> GetConnectedApps()
		{
			IEnumerable<string> connectedApps;
			try
			{
				storageLockUserMapping.EnterReadLock();
				return this.connectedApps.ToList();
			}
			catch (Exception exception)
			{
				connectedApps = new List<string>();
				LogMessage("GetConnectedApps: Exception getting connected apps - {0}" + exception.Message);
			}
			finally
			{
				if (storageLockUserMapping.IsReadLockHeld)
				{
					storageLockUserMapping.ExitReadLock();
				}
			}
			return connectedApps;
		}

		public string GetCurrentUserId()
		{
			// Passes null to GetSafeUserId, so the result is whatever that method yields for a
			// missing id.
			return GetSafeUserId(null);
		}

		/// <summary>
		/// A throwaway signature lets the icon extractor write the exe's icon to the temp folder.
		/// The color is read from that icon and the temp file is then deleted.
		/// </summary>
		public string GetDefaultColorFromExe(string exe)
		{
			GameSignature gs = new GameSignature();
			gs.LaunchExe = exe;
			string temp = Path.GetTempPath();
			iconExtractorFacade.ExtractIconDisplayPath(gs, temp);
			// Determine the color of the game
			string gameColor = ExtractBackgroundColor(gs.DisplayIconPath);
			File.Delete(gs.DisplayIconPath);
			return gameColor;
		}

		public string GetDefaultColorFromGameSignature(GameSignature gameSignature)
		{
			return ExtractBackgroundColor(gameSignature.DisplayIconPath);
		}

		public string GetDefaultColorFromImage(string imagePath)
		{
			return ExtractBackgroundColor(imagePath);
		}

		/// <summary>
		/// Gives DefaultGameColor when the URL yields no signature. If the icon named by the
		/// shortcut's IconFile can't be extracted, the color comes from the game's launch exe
		/// instead.
		/// </summary>
		public string GetDefaultColorFromSteamUrl(string url)
		{
			GameSignature gs = ExtractGameSignatureFromSteamUrl(url);
			string gameColor = DefaultGameColor;
			if (gs != null)
			{
				GameScannerCommon.InternetShortcut internetShortcut = steamDataDeserializers.InternetShortcutsDeserializer.Deserialize(url);
				string temp = Path.GetTempPath();
				if (iconExtractorFacade.ExtractIconDisplayPath(gs, temp, internetShortcut.IconFile))
				{
					// Determine the color of the game
					gameColor = ExtractBackgroundColor(gs.DisplayIconPath);
					File.Delete(gs.DisplayIconPath);
				}
				else
				{
					gameColor = GetDefaultColorFromExe(gs.LaunchExe);
				}
			}
			return gameColor;
		}

		/// <summary>
		/// NOT_FOUND means no settings matched; otherwise the favorite flag maps to TRUE or FALSE.
		/// </summary>
		public GameAttributeState GetFavoriteState(GameInfo gameInfo, string userId)
		{
			GameSettings gameSettings = GetGameSettings(gameInfo, userId);
			if (gameSettings != null)
			{
				if (gameSettings.ATT_IsFavorite)
				{
					return GameAttributeState.TRUE;
				}
				return GameAttributeState.FALSE;
			}
			return GameAttributeState.NOT_FOUND;
		}

		/// <summary>
		/// A missing color is computed from the signature's icon and saved through SetGameSettings.
		/// During a scan the signature comes from currentScanningGames, and otherwise from
		/// GetGameSignature with no exe path. DefaultGameColor is returned when no settings match,
		/// no signature is found, or the computed color is empty.
		/// </summary>
		public string GetGameColor(GameInfo gameInfo, string userId)
		{
			GameSettings gameSettings = GetGameSettings(gameInfo, userId);
			if (gameSettings != null)
			{
				if (string.IsNullOrEmpty(gameSettings.ATT_GameColor))
				{
					// Forgot to extract the background color 
					GameSignature gs;
					if (gameScannerState != null && gameScannerState.IsScanning && currentScanningGames != null)
					{
						currentScanningGames.TryGetValue(gameInfo.INFO_EntryGUID, out gs);
					}
					else
					{
						gs = GetGameSignature(gameInfo.INFO_EntryGUID, userId);
					}
					if (gs is object)
					{
						// Determine the color of the game
						string gameColor = ExtractBackgroundColor(gs.DisplayIconPath);
						gameSettings.ATT_GameColor = gameColor;
						SetGameSettings(GameSignature.GameAttribute.GAME_COLOR, gameSettings, false, userId, false);
					}
				}
				if (!string.IsNullOrEmpty(gameSettings.ATT_GameColor))
				{
					return gameSettings.ATT_GameColor;
				}
			}
			return DefaultGameColor;
		}

		/// <summary>
		/// Runs the same steps as GetGameColor, filling and saving a missing color, and returns the
		/// stored color or DefaultGameColor.
		/// </summary>
		public string GetGameRender(GameInfo gameInfo, string userId)
		{
			GameSettings gameSettings = GetGameSettings(gameInfo, userId);
			if (gameSettings != null)
			{
				if (string.IsNullOrEmpty(gameSettings.ATT_GameColor))
				{
					// Forgot to extract the background color 
					GameSignature gs;
					if (gameScannerState != null && gameScannerState.IsScanning && currentScanningGames != null)
					{
						currentScanningGames.TryGetValue(gameInfo.INFO_EntryGUID, out gs);
					}
					else
					{
						gs = GetGameSignature(gameInfo.INFO_EntryGUID, userId);
					}
					if (gs is object)
					{
						// Determine the color of the game
						string gameColor = ExtractBackgroundColor(gs.DisplayIconPath);
						gameSettings.ATT_GameColor = gameColor;
						SetGameSettings(GameSignature.GameAttribute.GAME_COLOR, gameSettings, false, userId, false);
					}
				}
				if (!string.IsNullOrEmpty(gameSettings.ATT_GameColor))
				{
					return gameSettings.ATT_GameColor;
				}
			}
			return DefaultGameColor;
		}

		/// <summary>
		/// Reads and decrypts the history file on every call, with no cache. Returns the first
		/// entry matching gameInfo, or null for empty info, a missing file, no match, or any
		/// exception.
		/// </summary>
		public GameLastPlayedInfo GetGameHistory(GameInfo gameInfo, string userId)
		{
			if (gameInfo.IsNullOrEmptyInfo())
			{
				return null;
			}
			string cacheKey = GetSafeUserId(userId);

			GameLastPlayedInfo lastPlayedInfo = null;
			try
			{
				storageLockGhl.EnterReadLock();
				string filePath = GetGameHistoryListPath(cacheKey);
				GameLastPlayedList readFromFile = null;
				if (File.Exists(filePath))
				{
					// The AES instance lives only for this one read and is disposed right after.
					using (var aes = CreateAes())
					{
						readFromFile = serializers.CryptoXmlSerializer.DeserializePath<GameLastPlayedList>(aes, filePath, false);
					}
				}
				if (readFromFile != null)
				{
					lastPlayedInfo = readFromFile.LastPlayedList.FirstOrDefault(gs => gs.IsMatch(gameInfo));
				}
			}
			catch (Exception ex)
			{
				LogMessage($"GetGameHistory threw an exception: {ex.Message}");
			}
			finally
			{
				if (storageLockGhl.IsReadLockHeld)
				{
					storageLockGhl.ExitReadLock();
				}
			}
			return lastPlayedInfo;
		}

		public string GetGameInfoPath(string userId)
		{
			return Path.Combine(GetUserFolder(userId), "GameInfo");
		}

		/// <summary>
		/// Returns the first settings entry matching gameInfo, or null.
		/// </summary>
		public GameSettings GetGameSettings(GameInfo gameInfo, string userId)
		{
			var gsList = GetGameSettings(gameInfo, userId, gs => gs.IsMatch(gameInfo));
			if (gsList == null)
			{
				return null;
			}
			return gsList.FirstOrDefault();
		}

		/// <summary>
		/// Reads the cache while scanning and the encrypted file otherwise. Returns null for empty
		/// info, a missing file or an exception, and an empty list when the file exists but nothing
		/// matches matchFunc.
		/// </summary>
		public List<GameSettings> GetGameSettings(GameInfo gameInfo, string userId, Func<GameSettings, bool> matchFunc)
		{
			if (gameInfo.IsNullOrEmptyInfo())
			{
				return null;
			}
			string cacheKey = GetSafeUserId(userId);

			List<GameSettings> settings = null;
			if (gameScannerState != null && gameScannerState.IsScanning)
			{
				// The raw userId is passed on because GetGameSettingsFromCache computes its own
				// cache key.
				settings = GetGameSettingsFromCache(gameInfo, userId, matchFunc);
			}
			else
			{
				try
				{
					storageLockGsl.EnterReadLock();
					string filePath = GetGameSettingsListPath(cacheKey);
					GameSettingsList readFromFile = null;
					if (File.Exists(filePath))
					{
						using (var aes = CreateAes())
						{
							readFromFile = serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, filePath, false);
						}
					}
					if (readFromFile != null)
					{
						settings = readFromFile.SettingsList.Where(matchFunc).ToList();
					}
				}
				catch (Exception ex)
				{
					LogMessage($"GetGameSettings threw an exception: {ex.Message}");
				}
				finally
				{
					if (storageLockGsl.IsReadLockHeld)
					{
						storageLockGsl.ExitReadLock();
					}
				}
			}
			return settings;
		}

		public GameSettings GetGameSettingsFromCache(GameInfo gameInfo, string userId)
		{
			var gsList = GetGameSettingsFromCache(gameInfo, userId, gs => gs.IsMatch(gameInfo));
			if (gsList == null)
			{
				return null;
			}
			return gsList.FirstOrDefault();
		}

		/// <summary>
		/// Filters the cached list for the user under the GSL read lock, and returns null when the
		/// cache has no entry for that key.
		/// </summary>
		public List<GameSettings> GetGameSettingsFromCache(GameInfo gameInfo, string userId, Func<GameSettings, bool> matchFunc)
		{
			if (gameInfo.IsNullOrEmptyInfo())
			{
				return null;
			}
			string cacheKey = GetSafeUserId(userId);

			List<GameSettings> settings = null;
			try
			{
				storageLockGsl.EnterReadLock();
				if (gameSettingsListCache.TryGetValue(cacheKey, out GameSettingsList gameSettingsListFromCache))
				{
					settings = gameSettingsListFromCache.SettingsList.Where(matchFunc).ToList();
				}
			}
			catch (Exception ex)
			{
				LogMessage($"GetGameSettingsFromCache threw an exception: {ex.Message}");
			}
			finally
			{
				if (storageLockGsl.IsReadLockHeld)
				{
					storageLockGsl.ExitReadLock();
				}
			}
			return settings;
		}

		/// <summary>
		/// Unlike the per-game lookups, this returns null at once for a null or empty userId,
		/// before GetSafeUserId can resolve a default. Otherwise it gives the whole list from the
		/// cache while scanning, or a freshly decrypted one.
		/// </summary>
		public GameSettingsList GetGameSettingsList(string userId)
		{
			if (string.IsNullOrEmpty(userId))
			{
				return null;
			}
			string cacheKey = GetSafeUserId(userId);

			GameSettingsList gameSettingsListFromFile = null;
			if (gameScannerState != null && gameScannerState.IsScanning)
			{
				gameSettingsListFromFile = GetGameSettingsListFromCache(userId);
			}
			else
			{
				try
				{
					storageLockGsl.EnterReadLock();
					string filePath = GetGameSettingsListPath(cacheKey);
					if (File.Exists(filePath))
					{
						using (var aes = CreateAes())
						{
							gameSettingsListFromFile =
							serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, filePath, false);
						}
					}
				}
				catch (Exception ex)
				{
					LogMessage("GetGameSettings threw an exception: " + ex.Message);
				}
				finally
				{
					if (storageLockGsl.IsReadLockHeld)
					{
						storageLockGsl.ExitReadLock();
					}
				}
			}

			return gameSettingsListFromFile;
		}

		/// <summary>
		/// Returns null for an empty userId or when the cache has no list for the user.
		/// </summary>
		public GameSettingsList GetGameSettingsListFromCache(string userId)
		{
			if (string.IsNullOrEmpty(userId))
			{
				return null;
			}
			string cacheKey = GetSafeUserId(userId);
			GameSettingsList gameSettingsList = null;
			try
			{
				storageLockGsl.EnterReadLock();
				gameSettingsListCache.TryGetValue(cacheKey, out gameSettingsList);
			}
			catch (Exception ex)
			{
				LogMessage("GetGameSettingsFromCache threw an exception: " + ex.Message);
			}
			finally
			{
				if (storageLockGsl.IsReadLockHeld)
				{
					storageLockGsl.ExitReadLock();
				}
			}
			return gameSettingsList;
		}

		/// <summary>
		/// Looks up a signature by GameID, searching local games before user games. A missing or
		/// null list for the user counts as empty, and a null gameId ends in null, either from the
		/// empty search or from the caught exception.
		/// </summary>
		public GameSignature GetGameSignature(string gameId, string userId)
		{
			string cacheKey = GetSafeUserId(userId);
			GameSignature gameSignature;
			try
			{
				// Both read locks are taken, local list first. finally releases each lock only if
				// it is held, so a failure while entering the second lock still frees the first.
				storageLockLgl.EnterReadLock();
				storageLockUgl.EnterReadLock();
				// The cache key is lowercased before every lookup in both dictionaries.
				if (!localGameLists.TryGetValue(cacheKey.ToLower(), out List<GameSignature> systemGames))
				{
					systemGames = new List<GameSignature>();
				}
				if (systemGames == null)
				{
					systemGames = new List<GameSignature>();
				}
				if (!UserGameList.TryGetValue(cacheKey.ToLower(), out List<GameSignature> userGames))
				{
					userGames = new List<GameSignature>();
				}
				if (userGames == null)
				{
					userGames = new List<GameSignature>();
				}
				gameSignature = systemGames.FirstOrDefault(lgl => gameId.Equals(lgl.GameID)) ??
						(userGames).FirstOrDefault(ugl => gameId.Equals((ugl).GameID));
			}
			catch (Exception ex)
			{
				gameSignature = null;
				LogMessage($"GetGameSignature threw an exception: {ex.Message}");
			}
			finally
			{
				if (storageLockLgl.IsReadLockHeld)
				{
					storageLockLgl.ExitReadLock();
				}
				if (storageLockUgl.IsReadLockHeld)
				{
					storageLockUgl.ExitReadLock();
				}
			}
			return gameSignature;
		}

		/// <summary>
		/// A local game matches on its GUID, its exact launch exe ignoring case, an exe inside the
		/// launch exe's folder, an alternative exe, another default exe, or overlay tracking. User
		/// games get the same tests minus the folder test, and any local hit wins over a user hit.
		/// For example, with an unknown GUID but exePath equal to a local game's LaunchExe, that
		/// local game is returned.
		/// </summary>
		public GameSignature GetGameSignature(Guid entryGuid, string userId, string exePath = null)
		{
			string cacheKey = GetSafeUserId(userId);
			GameSignature gameSignature;
			try
			{
				storageLockLgl.EnterReadLock();
				storageLockUgl.EnterReadLock();
				if (!localGameLists.TryGetValue(cacheKey.ToLower(), out List<GameSignature> systemGames))
				{
					systemGames = new List<GameSignature>();
				}
				if (systemGames == null)
				{
					systemGames = new List<GameSignature>();
				}
				if (!UserGameList.TryGetValue(cacheKey.ToLower(), out List<GameSignature> userGames))
				{
					userGames = new List<GameSignature>();
				}
				if (userGames == null)
				{
					userGames = new List<GameSignature>();
				}
				// With exePath null the exe comparisons are skipped, and only the GUID test and
				// the helper checks decide the match.
				gameSignature = systemGames.FirstOrDefault(lgl =>
						entryGuid.Equals(lgl.EntryGUID) // the entryGuids match
						|| (!string.IsNullOrEmpty(exePath) && exePath.Equals(lgl.LaunchExe, StringComparison.CurrentCultureIgnoreCase))      // OR the exe matches OR an alternative exe matches OR an exe from the secondary default match list matches
						|| (!string.IsNullOrEmpty(exePath) && IsSubdirectory(lgl.LaunchExe, exePath))       // or it's a subdirectory of the launch exe
						|| gameSignatureHelper.ContainsAlternativeExe(lgl, exePath)
						|| gameSignatureHelper.DoesExeMatchOtherDefaultExes(lgl, exePath)
						|| gameSignatureHelper.MatchesOverlayTracking(lgl, exePath)) ?? // or  the signature matches the Overlay tracking properties
					(userGames).FirstOrDefault(ugl =>
						entryGuid.Equals(ugl.EntryGUID)
						|| (!string.IsNullOrEmpty(exePath) && exePath.Equals(ugl.LaunchExe, StringComparison.CurrentCultureIgnoreCase))
						|| gameSignatureHelper.ContainsAlternativeExe(ugl, exePath)
						|| gameSignatureHelper.DoesExeMatchOtherDefaultExes(ugl, exePath)
						|| gameSignatureHelper.MatchesOverlayTracking(ugl, exePath));
			}
			catch (Exception ex)
			{
				gameSignature = null;
				LogMessage($"ClearUserGameList threw an exception: {ex.Message}");
			}
			finally
			{
				if (storageLockLgl.IsReadLockHeld)
				{
					storageLockLgl.ExitReadLock();
				}
				if (storageLockUgl.IsReadLockHeld)
				{
					storageLockUgl.ExitReadLock();
				}
			}
			return gameSignature;
		}
	}
}
