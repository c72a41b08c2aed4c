/*
 * Shared base for game-scanner strategies: it runs a subclass's synchronous Scan on the thread
 * pool, lets another thread stop it through a lock-guarded flag, and funnels each detected game
 * through AddFoundGame. AddFoundGame deduplicates by EntryGUID and by launch executable in the
 * shared scan collections. It then fills fields from the master game list, creates or updates the
 * user's cached game settings and raises GameFoundEvent for games not among the internal
 * signatures. CreateEntryGuid derives a GUID from the source and a platform id or cleaned title
 * with HMAC-MD5, so the same input gives the same GUID every time. StopScan leaves the flag set
 * until ResetStopScanFlag clears it, so a later scan on the same instance stops at its first check
 * unless the flag is reset.
 */
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Security.Cryptography;

namespace Ixtelin.GameManagerServiceLib
{
    public abstract class GameScannerStrategyBase : IGameScannerStrategy
    {
        /// <summary>
        /// Guards stopScanning: StopScan and ResetStopScanFlag take the write lock and
        /// GetStopScanFlag takes the read lock, so a scan running on a pool thread sees a stop
        /// request made from another thread.
        /// </summary>
        private  ReaderWriterLockSlim myLock;
        private bool stopScanning;

        /// <summary>
        /// Raised by NotifyGameFound at the end of AddFoundGame, and only for games whose EntryGUID
        /// is not in InternalGameSignatures.
        /// </summary>
        public event EventHandler<GameSignatureEventArgs> GameFoundEvent;

        public IGameScannerStrategyDependencies Dependencies { get; set; }

        /// <summary>
        /// HMAC keys for CreateEntryGuid: the platform-id key is used for Steam, GOG and Epic ids,
        /// and the title key for every title-based source; changing either one changes every GUID
        /// derived with it.
        /// </summary>
        protected readonly string HashKeyForTypePlatformId = "HASH_KEY_PLATFORM_ID_PLACEHOLDER";
        protected readonly string HashKeyForTypeGameTitle = "HASH_KEY_GAME_TITLE_PLACEHOLDER";

        protected GameScannerStrategyBase(IGameScannerStrategyDependencies dependencies)
        {
            this.Dependencies = dependencies;
            myLock = new ReaderWriterLockSlim();
        }

        public void ResetStopScanFlag()
        {
            this.myLock.EnterWriteLock();
            this.stopScanning = false;
            this.myLock.ExitWriteLock();
        }

        /// <summary>
        /// Wraps the synchronous Scan in Task.Run so callers can await it; an exception thrown by
        /// Scan surfaces through the returned task.
        /// </summary>
        public virtual async Task ScanAsync(
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameScanListData gameScanListData,
            ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
            string userId)
        {
            await Task.Run(() =>
            {
                this.Scan(gameListAndSettingsManager, gameScanListData, iconExtractionTasks, userId);
            });
        }

        public void StopScan()
        {
            this.myLock.EnterWriteLock();
            this.stopScanning = true;
            this.myLock.ExitWriteLock();
        }

        /// <summary>
        /// Runs on the pool thread started by ScanAsync; polling GetStopScanFlag between items is
        /// what makes StopScan take effect.
        /// </summary>
        public abstract void Scan(
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameScanListData gameScanListData,
            ConcurrentQueue<Task<GameSignature>> iconExtractionTasks,
            string userId);

        /// <summary>
        /// Add found GameSignature
        /// </summary>
        /// <param name="gameListAndSettingsManager"></param>
        /// <param name="gameScanListData"></param>
        /// <param name="userId"></param>
        /// <param name="validPath"></param>
        /// <param name="gameSignature"></param>
        /// <param name="detectingMethod"></param>
        protected virtual void AddFoundGame(
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameScanListData gameScanListData,
            string userId,
            string validPath,
            GameSignature gameSignature,
            GameSignature.DetectMethod detectingMethod)
        {
            // Strips ™ and ® before logging and before the signature goes into FoundGames; the
            // master-list copy below can replace DisplayName again.
            if (!string.IsNullOrEmpty(gameSignature.DisplayName))
            {
                if (gameSignature.DisplayName.Contains(@"™") || gameSignature.DisplayName.Contains(@"®"))
                    gameSignature.DisplayName = gameSignature.DisplayName.Replace(@"™", string.Empty).Replace(@"®", string.Empty);
            }

            this.LogMessage(string.Format("Adding a found game: {0}", gameSignature.DisplayName));

            // Add to the found games list first incase the asset files can't be extracted
            // we won't be able to tell if this was detected and allow detection on the 
            // next scan
            var foundGame = gameScanListData.FoundGames.GetOrAdd(gameSignature.EntryGUID, gameSignature);
            // is this game was added previously
            if (!ReferenceEquals(gameSignature, foundGame))
            {
                // GetOrAdd returned an earlier signature with the same EntryGUID, so this one
                // loses. Any settings it has that the stored one lacks are copied over, and
                // processing stops with the stored instance left in place.
                foundGame.CopyMissingGameSignatureSettings(gameSignature);
                this.LogMessage(string.Format("Found game was already added previously: {0}", gameSignature.DisplayName));
                return;
            }

            // Turns a file URI or absolute path into a canonical local path; new Uri parses a
            // plain absolute path as a file URI and LocalPath returns it. A relative path makes
            // the Uri constructor throw, and the catch keeps the string unchanged.
            if (!string.IsNullOrEmpty(validPath))
            {
                try
                {
                    // ValidPath is valid and https://... URI and http:\\\... is read as absolute path
                    // Convert to pure path no a URI
                    validPath = Path.GetFullPath(new Uri(validPath).LocalPath);
                }
                catch (Exception ex)
                {
                    this.LogMessage(string.Format("Canonizing path failed so using it as is: {0} - {1}", validPath, ex.Message));
                }
            }
            gameSignature.DetectingMethod = detectingMethod;
            // When the master game list knows this EntryGUID, its metadata wins over what the
            // scanner found, including DisplayName, LaunchHelper, registry fields, source and
            // overlay settings. Otherwise mglGameSignature stays null, and that is tested again
            // when default settings are built.
            if (gameListAndSettingsManager.MasterGameListDictionary.TryGetValue(gameSignature.EntryGUID, out var mglGameSignature))
            {
                gameSignature.DisplayName = mglGameSignature.DisplayName;
                gameSignature.AlternativeExe = mglGameSignature.AlternativeExe;
                gameSignature.DefaultExe = mglGameSignature.DefaultExe;
                gameSignature.DefaultExe32 = mglGameSignature.DefaultExe32;
                gameSignature.DefaultExe64 = mglGameSignature.DefaultExe64;
                gameSignature.DefaultFolder = mglGameSignature.DefaultFolder;
                gameSignature.DefaultFolder32 = mglGameSignature.DefaultFolder32;
                gameSignature.DefaultFolderExe = mglGameSignature.DefaultFolderExe;
                gameSignature.DefaultFolderExe32 = mglGameSignature.DefaultFolderExe32;
                gameSignature.GameGenres = mglGameSignature.GameGenres;
                gameSignature.GameInfo = mglGameSignature.GameInfo;
                gameSignature.GameInfoRIG = mglGameSignature.GameInfoRIG;
                gameSignature.LaunchHelper = mglGameSignature.LaunchHelper;
                gameSignature.LaunchHelperExcludables = mglGameSignature.LaunchHelperExcludables;
                gameSignature.LaunchParams = mglGameSignature.LaunchParams;
                gameSignature.Manufacturer = mglGameSignature.Manufacturer;
                gameSignature.OverlayTrackingOption01 = mglGameSignature.OverlayTrackingOption01;
                gameSignature.PlatForm = mglGameSignature.PlatForm;
                gameSignature.RegistryKey = mglGameSignature.RegistryKey;
                gameSignature.RegistryPathKeyName = mglGameSignature.RegistryPathKeyName;
                gameSignature.RunningExe = mglGameSignature.RunningExe;
                gameSignature.GameRenders = mglGameSignature.GameRenders;
                gameSignature.SourceEx = mglGameSignature.SourceEx;
                gameSignature.SourceExId = mglGameSignature.SourceExId;
                gameSignature.OverlayDefault = mglGameSignature.OverlayDefault;
                gameSignature.OverlayEnabled = mglGameSignature.OverlayEnabled;

                // Marks the entry as a master-list game and aligns GameTitle with the master
                // DisplayName just copied.
                gameSignature.IncludeInMgl = "1";
                gameSignature.GameTitle = gameSignature.DisplayName;
                string ProcessName = gameSignature.ProcessName;
                // ProcessName is the one field where the scanner's value is kept if it is set; the
                // master value only fills an empty one.
                gameSignature.ProcessName = string.IsNullOrEmpty(ProcessName) ? mglGameSignature.ProcessName : ProcessName;

            }

            // Each included launch helper is mapped to this EntryGUID in the shared
            // LaunchHelperExe mapping; GetOrAdd keeps the first game that claimed a helper, so a
            // later game sharing it doesn't take it over.
            var launchHelpers = this.Dependencies.GameSignatureHelper.GetIncludedLaunchHelpers(gameSignature);

            // The indexer requires the LaunchHelperExe entry to exist in SpecialGuidMappings and
            // throws KeyNotFoundException if it is absent.
            var launchHelpersExe = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.LaunchHelperExe];
            foreach (var launchHelper in launchHelpers)
            {
                launchHelpersExe.GetOrAdd(launchHelper, gameSignature.EntryGUID);
            }

            var instanceIdGuids = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.BattleNetId];

            gameSignature.MachineID = gameListAndSettingsManager.MachineId;

            // The version is read from the executable only when the file exists and no version was
            // set earlier.
            if (File.Exists(gameSignature.LaunchExe))
            {
                var LaunchExeFileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(gameSignature.LaunchExe);

                if (string.IsNullOrEmpty(gameSignature.Version) && !string.IsNullOrEmpty(LaunchExeFileInfo.ProductVersion))//it will be filled in the beginning of the app scan from mgl
                {
                    gameSignature.Version = LaunchExeFileInfo.ProductVersion.Replace(",", ".").Replace(" ", "");//did this because of one game: Game Name: Hollow Knight, Version: 1, 4, 3, 495
                }
            }

            var gameInfo = new GameInfo(gameSignature);

            // A game seen in the previous local game list keeps its last interaction time; a newly
            // found game is stamped with the current local time.
            gameSignature.LastInteractTime = gameScanListData.OldLocalGameList.TryGetValue(gameInfo.INFO_EntryGUID, out var oldGameSig) ?
               oldGameSig.LastInteractTime : DateTime.Now;

            // Both helpers run on the pre-canonical LaunchExe; validPath is written into LaunchExe
            // only further down.
            this.Dependencies.GameSignatureHelper.ExtractDefaultFolderExe(gameSignature, gameSignature.LaunchExe);
            this.Dependencies.GameSignatureHelper.CorrectExe(gameSignature);

            GameSignature foundGameByLaunchExe = null;
            if (!string.IsNullOrEmpty(gameSignature.LaunchExe))
            {
                // Second dedup level, keyed by the launch executable plus the Steam app id for
                // Steam games and an empty string for every other source. Two Steam entries
                // sharing one exe therefore stay apart, while non-Steam entries with the same exe
                // collide.
                var launchExeKey = new Tuple<string, string>(gameSignature.LaunchExe, gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM ? gameSignature.SourceExId : string.Empty);
                foundGameByLaunchExe = gameScanListData.FoundGamesLaunchExe.GetOrAdd(launchExeKey, gameSignature);
            }

            // not to add game signature for the same game
            if (foundGameByLaunchExe != null && !ReferenceEquals(gameSignature, foundGameByLaunchExe))
            {
                // Another signature already owns this exe. If that one comes from the master game
                // list it wins: this signature is taken back out of FoundGames, where GetOrAdd put
                // it above, and nothing more is done.
                if (gameListAndSettingsManager.MasterGameListDictionary.ContainsKey(foundGameByLaunchExe.EntryGUID))
                {
                    // game signature with same launchexe signature from master game list is already added into foundGames list.
                    this.LogMessage(string.Format("Found game was already added previously: {0}", gameSignature.DisplayName));
                    gameScanListData.FoundGames.TryRemove(gameSignature.EntryGUID, out var removeGameSignature);
                    return;
                }

                // game signature with same launchexe signature is already added into foundGames list.
                // replace it
                if (gameScanListData.FoundGames.TryRemove(foundGameByLaunchExe.EntryGUID, out var removedGameSignature))
                {
                    this.LogMessage(string.Format("Found game was already added previously: {0}", removedGameSignature.DisplayName));
                    this.LogMessage(string.Format("Removing entry with EntryGUID = {0} and replacing it with EntryGUID = {1}", removedGameSignature.EntryGUID, gameSignature.EntryGUID));
                }

                // Otherwise the newer signature replaces the older one. The older entry was
                // removed from FoundGames just above, and TryUpdate moves the exe key to this
                // signature only if the key still maps to the older one; a false result is only
                // logged.
                var foundLaunchExeKey = new Tuple<string, string>(gameSignature.LaunchExe, gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM ? gameSignature.SourceExId : string.Empty);
                var res = gameScanListData.FoundGamesLaunchExe.TryUpdate(foundLaunchExeKey, gameSignature, foundGameByLaunchExe);
                this.LogMessage(string.Format("TryUpdate foundGamesLaunchExe for {0}: {1}", gameSignature.DisplayName, res));
            }

            // Only now does LaunchExe become the canonical path, followed by helper fixes and icon
            // extraction; a null or empty validPath leaves LaunchExe unchanged and skips the icon.
            if (!string.IsNullOrEmpty(validPath))
            {
                gameSignature.LaunchExe = validPath;
                this.Dependencies.GameSignatureHelper.FixLaunchHelpers(gameSignature);
                this.ExtractIconForGameSignature(gameSignature, gameListAndSettingsManager, userId);
            }

            // Settings are looked up with a fresh GameInfo built after the LaunchExe change, not
            // with the earlier one used for the old-list lookup.
            var gameInfoKey = new GameInfo(gameSignature);
            var gameSettings = gameListAndSettingsManager.GetGameSettingsFromCache(gameInfoKey, userId);
            if (gameSettings != null)
            {
                // Existing settings cached under a different EntryGUID are re-pointed to this one
                // and marked for write-back.
                var isGameSettingsUpdateRequired = gameSettings.INFO_EntryGUID != gameSignature.EntryGUID;
                gameSettings.INFO_EntryGUID = gameSignature.EntryGUID;
                // An overlay value of "0" forces the game-level switch and every per-plugin switch
                // off, but only if the game-level switch was on; then each connected app is passed
                // to GetIsOverlayOn.
                if (gameSignature.OverlayEnabled == @"0")
                {
                    // Scaner detected Overlay is disabled for this game so disable it for the game
                    // and all plugins connected to this game
                    if (gameSettings.ATT_IsOverlayON)
                    {
                        gameSettings.ATT_IsOverlayON = false;
                        foreach (var pluginConnection in gameSettings.ATT_PerAppIsOverlayON)
                        {
                            gameSettings.SetIsOverlayOn(pluginConnection.Key, false);
                        }

                        var pluginConnections = gameListAndSettingsManager.GetConnectedApps();
                        foreach (var pluginConnection in pluginConnections)
                        {
                            gameSettings.GetIsOverlayOn(pluginConnection);
                        }
                        isGameSettingsUpdateRequired = true;
                    }
                }

                // The launch path is compared ignoring case under the current culture, so a
                // difference in case alone isn't copied.
                if (!string.IsNullOrEmpty(gameSignature.LaunchExe) &&
                    !gameSignature.LaunchExe.Equals(gameSettings.INFO_LaunchExe, StringComparison.CurrentCultureIgnoreCase))
                {
                    gameSettings.INFO_LaunchExe = gameSignature.LaunchExe;
                }
                // The cache is written back only when the GUID changed or the overlay was switched
                // off.
                if (isGameSettingsUpdateRequired)
                {
                    gameListAndSettingsManager.SetGameSettingsCache(gameSettings, userId);
                }
            }
            else // normally with unknow games;
            {
                // No cached settings exist. A master-list game gets overlay on only when the list
                // says enabled "1" with default TRUE; any other game starts with overlay and
                // hardware boost off, and the new settings are cached for this user.
                var defaultGameSettings = new GameSettings(gameSignature);
                if (mglGameSignature != null)
                {
                    defaultGameSettings.ATT_IsOverlayON = mglGameSignature.OverlayEnabled == @"1" && mglGameSignature.OverlayDefault == GameSignature.OverlayDefaultSetting.TRUE;
                }
                else
                {
                    defaultGameSettings.ATT_IsHWBoostON = false;
                    defaultGameSettings.ATT_IsOverlayON = false;
                }
                var pluginConnections = gameListAndSettingsManager.GetConnectedApps();
                foreach (var pluginConnection in pluginConnections)
                {
                    defaultGameSettings.GetIsOverlayOn(pluginConnection);
                }
                gameListAndSettingsManager.SetGameSettingsCache(defaultGameSettings, userId);
            }
            // Games already among the internal signatures are recorded and get settings but raise
            // no GameFoundEvent.
            if (!gameListAndSettingsManager.InternalGameSignatures.ContainsKey(gameSignature.EntryGUID))
            {
                this.NotifyGameFound(gameSignature);
            }
        }

        /// <summary>
        /// True when the EntryGUID is already in this scan's found games or in the user's game
        /// list; the ARC strategy calls it before AddFoundGame so such games are neither rebuilt
        /// nor announced again.
        /// </summary>
        protected virtual bool CanSkipGame(GameSignature gameSignature, Dictionary<Guid, GameSignature> userGameList, ConcurrentDictionary<Guid, GameSignature> foundGames)
        {
            return foundGames.ContainsKey(gameSignature.EntryGUID) ||
                   userGameList.ContainsKey(gameSignature.EntryGUID);
        }

        /// <summary>
        /// Note: DO NOT change this algorithm ever. This is to ensure that entrygetguid is always consistent from release to release for the same game.
        /// </summary>
        protected virtual Guid CreateEntryGuid(GameSignature.GameSourceEx gameSource, string platformIdOrGameTitle)
        {
            // Null or empty input yields Guid.Empty instead of a hash.
            if (string.IsNullOrEmpty(platformIdOrGameTitle))
            {
                return Guid.Empty;
            }

            string sourcePrefix = string.Empty;
            string hashKey = string.Empty;

            // Each source picks a message prefix and a key. Steam, GOG and Epic hash their
            // platform id as given, while Uplay, Origin, UWP, Xbox and any other source hash a
            // title cleaned by RemoveSpecialChar. Xbox shares the "uwp" prefix, so an Xbox and a
            // UWP title with the same cleaned name get the same GUID.
            switch (gameSource)
            {
                case GameSignature.GameSourceEx.STEAM:
                    sourcePrefix = @"steam";
                    hashKey = HashKeyForTypePlatformId;
                    break;

                case GameSignature.GameSourceEx.GOGGALAXY:
                    sourcePrefix = @"gog";
                    hashKey = HashKeyForTypePlatformId;
                    break;

                case GameSignature.GameSourceEx.UPLAY:
                    sourcePrefix = @"uplay";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                case GameSignature.GameSourceEx.ORIGIN:
                    sourcePrefix = @"origin";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle); ;
                    break;

                case GameSignature.GameSourceEx.UWP:
                    sourcePrefix = @"uwp";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                case GameSignature.GameSourceEx.XBOX:
                    //used to be uwp
                    sourcePrefix = @"uwp";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                case GameSignature.GameSourceEx.EPIC:
                    sourcePrefix = @"epic";
                    hashKey = HashKeyForTypePlatformId;
                    break;

                default:
                    sourcePrefix = @"direct";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle); ;
                    break;
            }
            // use UTF-8
            var messageBytes = Encoding.Default.GetBytes(sourcePrefix + platformIdOrGameTitle);
            // The message is prefix plus id, e.g. "steam" + "570" gives "steam570", keyed with the
            // platform-id key; both strings are turned into bytes with Encoding.Default.
            var hmacKeyBytes = Encoding.Default.GetBytes(hashKey);

            // get hash value
            string hashHex = string.Empty;
            // HMAC-MD5 yields 16 bytes; each becomes two uppercase hex digits, giving 32
            // characters that the Guid string constructor parses as the hyphenless format.
            using (var hmacmd5 = new HMACMD5(hmacKeyBytes))
            {
                byte[] hashValue = hmacmd5.ComputeHash(messageBytes);
                // change hash value to hex string
                StringBuilder sbHashValue = new StringBuilder();
                foreach (byte bit in hashValue)
                {
                    sbHashValue.Append(bit.ToString(@"X2"));
                }

                hashHex = sbHashValue.ToString();
            }

            return new Guid(hashHex);
        }

        // DO NOT change this algorithm ever. This is to ensure that entrygetguid is always consistent from release to release for the same game.
        protected virtual Guid CreateEntryGuidOld(GameSignature.GameSourceEx gameSource, string platformIdOrGameTitle)
        {
            // Same scheme as CreateEntryGuid except that there is no Epic case. Epic ids fall to
            // the default branch, which uses prefix "direct", the title key and RemoveSpecialChar
            // cleaning, so only Epic input gives a different GUID here.
            if (string.IsNullOrEmpty(platformIdOrGameTitle))
            {
                return Guid.Empty;
            }

            string sourcePrefix = string.Empty;
            string hashKey = string.Empty;

            switch (gameSource)
            {
                case GameSignature.GameSourceEx.STEAM:
                    sourcePrefix = @"steam";
                    hashKey = HashKeyForTypePlatformId;
                    break;

                case GameSignature.GameSourceEx.GOGGALAXY:
                    sourcePrefix = @"gog";
                    hashKey = HashKeyForTypePlatformId;
                    break;

                case GameSignature.GameSourceEx.UPLAY:
                    sourcePrefix = @"uplay";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                case GameSignature.GameSourceEx.ORIGIN:
                    sourcePrefix = @"origin";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle); ;
                    break;

                case GameSignature.GameSourceEx.UWP:
                    sourcePrefix = @"uwp";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                case GameSignature.GameSourceEx.XBOX:
                    //used to be uwp
                    sourcePrefix = @"uwp";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle);
                    break;

                default:
                    sourcePrefix = @"direct";
                    hashKey = HashKeyForTypeGameTitle;
                    platformIdOrGameTitle = RemoveSpecialChar(platformIdOrGameTitle); ;
                    break;
            }
            // use UTF-8
            var messageBytes = Encoding.Default.GetBytes(sourcePrefix + platformIdOrGameTitle);
            var hmacKeyBytes = Encoding.Default.GetBytes(hashKey);

            // get hash value
            string hashHex = string.Empty;
            using (var hmacmd5 = new HMACMD5(hmacKeyBytes))
            {
                byte[] hashValue = hmacmd5.ComputeHash(messageBytes);
                // change hash value to hex string
                StringBuilder sbHashValue = new StringBuilder();
                foreach (byte bit in hashValue)
                {
                    sbHashValue.Append(bit.ToString(@"X2"));
                }

                hashHex = sbHashValue.ToString();
            }

            return new Guid(hashHex);
        }

        /// <summary>
        /// Applies the same ™ and ® stripping that AddFoundGame does inline; null or empty input is
        /// returned as is.
        /// </summary>
        protected virtual string RemoveSpecialMarkFromDisplayName(string displayName)
        {
            if (!string.IsNullOrEmpty(displayName))
            {
                if (displayName.Contains(@"™") || displayName.Contains(@"®"))
                    return displayName.Replace(@"™", string.Empty).Replace(@"®", string.Empty);
            }
            return displayName;
        }

        protected virtual void ExtractIconForGameSignature(GameSignature gameSignature, IGameListAndSettingsManager gameListAndSettingsManager, string userId)
        {
            try
            {
                // Extraction is tried only when there is no icon path or its file is missing and a
                // launch executable is set; any exception is logged and swallowed, so a failed
                // icon doesn't stop AddFoundGame.
                if (string.IsNullOrEmpty(gameSignature.DisplayIconPath) || !this.Dependencies.PathWrapper.FileExists(gameSignature.DisplayIconPath))
                {
                    if (!string.IsNullOrEmpty(gameSignature.LaunchExe))
                    {
                        string iconFolder = gameListAndSettingsManager.GetIconFolder(userId);
                        this.Dependencies.IconExtractorFacade.ExtractIconDisplayPath(gameSignature, iconFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogMessage(string.Format("Extract icon for found game ({0}) threw an exception: {1}", gameSignature.DisplayName, ex.Message));
            }
        }


        /// <summary>
        /// Splits on '|' and keeps empty parts, so "a||b" gives ["a", "", "b"]; null or empty input
        /// returns null, not an empty array.
        /// </summary>
        protected virtual string[] GetComponents(string components)
        {
            string[] values = null;
            if (!string.IsNullOrEmpty(components))
            {
                char[] delimiterChars = { '|' };
                values = components.Split(delimiterChars);
            }
            return values;
        }

        protected virtual bool GetStopScanFlag()
        {
            // The read lock pairs with the write-locked updates in StopScan and ResetStopScanFlag.
            this.myLock.EnterReadLock();
            var result = this.stopScanning;
            this.myLock.ExitReadLock();
            return result;
        }

        [DoNotObfuscateAttribute]
        protected void LogMessage(string message)
        {
            // The message goes to the debug log when one is configured and always to the console,
            // where the prefix is joined to the message with no separator.
            if (this.Dependencies.Log != null)
                this.Dependencies.Log.Debug(message);
            System.Console.WriteLine(@"GamescannerStrateyBase" + message);
        }

        protected void LogMessageFormat(string stringFormat, params object[] paramObjects)
        {
            // The console receives the message twice: once with the prefix through LogMessage and
            // once without it.
            this.LogMessage(string.Format(stringFormat, paramObjects));
            System.Console.WriteLine(string.Format(stringFormat, paramObjects));
        }

        protected virtual void NotifyGameFound(GameSignature gameSignature)
        {
            // The handler is copied to a local first so the null check and the call use the same
            // delegate even if subscribers change in between.
            var handler = this.GameFoundEvent;
            handler?.Invoke(this, new GameSignatureEventArgs(gameSignature));
        }

        private string RemoveSpecialChar(string source)
        {
            // Removes ™, ®, '-', '_', '?', '@', apostrophes, ':' and '.' but keeps spaces and
            // case, so "Half-Life: Alyx" becomes "HalfLife Alyx"; null or empty input gives an
            // empty string.
            if (!string.IsNullOrEmpty(source))
                return source.Replace(@"™", string.Empty).Replace(@"®", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty)
                                .Replace("?", string.Empty).Replace("@", string.Empty).Replace("'", string.Empty).Replace(":", string.Empty).Replace(".", string.Empty);
            else return string.Empty;
        }
    }
}
