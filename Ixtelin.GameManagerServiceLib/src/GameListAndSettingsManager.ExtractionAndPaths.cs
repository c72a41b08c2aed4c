/*
 * Resolves launch details for games from store shortcuts and configuration data, matches game
 * signatures against the shared master game list, repairs stored game settings, and builds the
 * file paths that the manager reads and writes. A Steam .url shortcut goes through up to three
 * resolvers in turn: the master list, cached-then-remote app info, and remote app info alone. The
 * Uplay resolver looks first for configuration entries with the same game id, then searches
 * installed directories by display name. Reads of MasterGameListDictionary take the storageLockMgl
 * read lock, and the settings file is rewritten under the storageLockGsl write lock. The path
 * helpers join a user folder or a fixed data root with a file name that ends in machineId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using static Ixtelin.GameScannerCommon.Common;

namespace Ixtelin.GameManagerServiceLib
{
    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
        /// <summary>
        /// Extracts game signature from Steam URL.
        /// </summary>
        /// <param name="urlFilePath">The URL file path.</param>
        /// <returns>Returns the game signature.</returns>
        private GameSignature ExtractGameSignatureFromSteamUrl(string urlFilePath)
        {
            // Deserialize .url file
            var internetShortcut = steamDataDeserializers.InternetShortcutsDeserializer.Deserialize(urlFilePath);

            // Check if it has correct URL
            if (internetShortcut == null || string.IsNullOrEmpty(internetShortcut.Url))
            {
                // A shortcut that fails to deserialize, or has no Url, ends the lookup with null,
                // and the only trace is the log line.
                LogMessage($"AddSteamUrlToUserGameList: Failed to deserialize URL file correctly - {urlFilePath}");
                return null;
            }

            // STEAM://rungameid/<GameId>
            if (!internetShortcut.Url.StartsWith(SteamUrlPrefix, StringComparison.CurrentCultureIgnoreCase))
            {
                // The prefix test ignores case, but the app id is later cut from the lowercased
                // URL, so the id the resolvers compare is always lowercase.
                LogMessage($"AddSteamUrlToUserGameList: URL was not formatted correctly correctly - {urlFilePath} - {internetShortcut.Url}");
                return null;
            }

            // If no Steam path is found, the library list stays empty. The master-list resolver
            // then returns null, and the later resolvers can only fill in URL, id and display
            // name, never LaunchExe.
            var steamPath = steamHelper.GetSteamPath();

            var librayFolders = new List<string>();

            // If Steam Path is available, compile library folder paths
            if (!string.IsNullOrEmpty(steamPath))
            {
                var libraryFoldersData = steamHelper.GetLibraryFolders(steamPath);

                librayFolders = new List<string>();

                try
                {
                    // The main folder only gets CommonInstallDir appended, while each extra
                    // library needs SteamAppsFolder inserted first. List order matters because the
                    // resolvers scan folders in this order.
                    if (!string.IsNullOrEmpty(libraryFoldersData.MainLibraryFolder))
                    {
                        librayFolders.Add(Path.Combine(libraryFoldersData.MainLibraryFolder, CommonInstallDir));
                    }

                    // Skip first (as it is main library folder which is appended via steamapps)
                    foreach (var libraryFolder in libraryFoldersData.GetLibraryFolders1To7())
                    {
                        try
                        {
                            // Each library has its own try, so one entry that makes Path.Combine
                            // throw (null or invalid characters) is logged and skipped, and the
                            // others are kept.
                            var combinedPath = Path.Combine(libraryFolder, SteamAppsFolder, CommonInstallDir);

                            if (!string.IsNullOrEmpty(combinedPath))
                            {
                                librayFolders.Add(combinedPath);
                            }
                        }
                        catch (Exception exception)
                        {
                            LogMessage($"Error adding one of library folders: {libraryFolder} - {exception.Message}");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure outside the per-folder handling, such as a null
                    // libraryFoldersData, empties the list so that no partial list is used.
                    LogMessage($"Error generating list of library folders: {exception.Message}");

                    librayFolders = new List<string>();
                }
            }

            // The master list is tried first. It returns a signature only if a matched entry's
            // folder exists on disk, so null here means either no entry or no installed folder.
            var gameSignature = ExtractGameSignatureFromSteamUrlWithMgl(librayFolders, internetShortcut);

            if (gameSignature == null)
            {
                // .Result blocks this thread until the async app-info lookup finishes. Exceptions
                // from it arrive wrapped in an AggregateException.
                gameSignature = ExtractGameSignatureFromSteamUrlWithSteamData(steamPath, urlFilePath, librayFolders, internetShortcut).Result;

                // The app-data resolver returns a signature even when no executable was found, so
                // the test is on LaunchExe. The no-cache pass skips the SQLite store, and its
                // result is returned even if it also lacks LaunchExe.
                if (string.IsNullOrEmpty(gameSignature?.LaunchExe))
                {
                    gameSignature = ExtractGameSignatureFromSteamUrlWithSteamDataNoCache(steamPath, urlFilePath, librayFolders, internetShortcut);
                }
            }

            return gameSignature;
        }

        /// <summary>
        ///     Extracts the game signature from steam URL with MGL.
        /// </summary>
        /// <param name="libraryFolders">The library folders.</param>
        /// <param name="internetShortcut">The internet shortcut.</param>
        /// <returns>
        ///     Returns the game signature.
        /// </returns>
        private GameSignature ExtractGameSignatureFromSteamUrlWithMgl(List<string> libraryFolders, InternetShortcut internetShortcut)
        {
            // Fills a new signature from the shortcut and returns it only when a master-list entry
            // with the same Steam id has a matching folder under one of the libraries. Otherwise
            // it returns null so the caller can fall back.
            var signature = new GameSignature();

            signature.LaunchUrl = internetShortcut.Url;

            // Extract AppId
            signature.SourceExId = internetShortcut.Url.ToLower().Replace(SteamUrlPrefix, string.Empty);
            // SourceExId above is the lowercased URL with the prefix removed. Any text after the
            // id stays part of it, and it must equal the master entry's SourceExId exactly,
            // because Equals is case-sensitive.
            signature.SourceEx = GameSignature.GameSourceEx.STEAM;

            GameSignature matchedSignature;
            try
            {
                // The read lock is held only for the dictionary lookup. The file-system probes
                // below run after it is released and use the matched entry reference.
                storageLockMgl.EnterReadLock();

                // Find profile via Steam App ID
                matchedSignature = MasterGameListDictionary.Values.FirstOrDefault(m => m.SourceEx == GameSignature.GameSourceEx.STEAM && m.SourceExId != null && m.SourceExId.Equals(signature.SourceExId));
                // Should no longer do any matching again via exe or folder name, because all GameSignature should have a steam source ex id now
                if (matchedSignature == null)
                {
                    // Returning inside the try still runs the finally, so the read lock is
                    // released on this path too.
                    return null;
                }
            }
            catch (Exception exception)
            {
                logger?.Error($"Error extracting Steam URL with MGL: {exception.Message}", exception);

                return null;
            }
            finally
            {
                // The check keeps ExitReadLock from being called when EnterReadLock itself failed.
                // Exiting a lock that is not held would throw.
                if (storageLockMgl.IsReadLockHeld)
                {
                    storageLockMgl.ExitReadLock();
                }
            }

            #region Steam from MasterGameList

            // Libraries are scanned in list order, and the first one that produces a LaunchExe
            // ends the scan.
            foreach (var thisLibraryFolder in libraryFolders)
            {
                try
                {
                    // Go up 2 levels to steam directory
                    var directoryName = Path.GetDirectoryName(Path.GetDirectoryName(thisLibraryFolder));

                    var match = false;

                    // Loop through exe (arch independent) found in MasterGameList
                    var allComponents = gameSignatureHelper.GetComponents(gameSignatureHelper.GetDefaultFolderExeArchIndependent(matchedSignature));
                    foreach (var component in allComponents)
                    {
                        // Directory and component are joined by plain concatenation, so the
                        // component supplies any separator. For a library X:\Lib\steamapps\common,
                        // directoryName is X:\Lib, and the candidate is X:\Lib followed by the
                        // component text.
                        var launchExeCandidate = directoryName + component;

                        // Check if exists; if yes, mark as found match
                        if (Directory.Exists(launchExeCandidate))
                        {
                            signature.LaunchExe = launchExeCandidate;
                            signature.EntryGUID = matchedSignature.EntryGUID;

                            match = true;
                            break;
                        }
                    }

                    // The 32-bit folder is tried only when no arch-independent component matched.
                    // This loop has no break, so the last existing component wins.
                    if (!match && !string.IsNullOrEmpty(matchedSignature.DefaultFolderExe32))
                    {
                        var allComponent32 = gameSignatureHelper.GetComponents(matchedSignature.DefaultFolderExe32);

                        foreach (var component in allComponent32)
                        {
                            var launchExeCandidate = directoryName + component;

                            // Check if exists; if yes, mark as found match
                            if (Directory.Exists(launchExeCandidate))
                            {
                                signature.LaunchExe = launchExeCandidate;
                                signature.EntryGUID = matchedSignature.EntryGUID;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Continue to next library path
                }

                // Any exception while probing a library is swallowed. The scan then goes on to the
                // next library unless a LaunchExe was already set.
                if (!string.IsNullOrEmpty(signature.LaunchExe))
                {
                    break;
                }
            }

            #endregion

            // A master entry that matched but whose folder exists in no library still gives null
            // here.
            return string.IsNullOrEmpty(signature.LaunchExe) ? null : signature;
        }

        /// <summary>
        /// Builds a signature from Steam app info, looked up first in the local SQLite store and
        /// then through SteamKit. It tries every launch entry under InstallDir in every library,
        /// then sets the display name from app info or the shortcut's file name, with ™ and ®
        /// removed.
        /// </summary>
        private async Task<GameSignature> ExtractGameSignatureFromSteamUrlWithSteamData(string steamPath, string urlFilePath, List<string> libraryFolders, InternetShortcut internetShortcut)
        {
            var signature = new GameSignature();

            signature.LaunchUrl = internetShortcut.Url;

            // Extract AppId
            signature.SourceExId = internetShortcut.Url.ToLower().Replace(SteamUrlPrefix, string.Empty);
            signature.SourceEx = GameSignature.GameSourceEx.STEAM;

            #region Steam From appinfo.vdf

            SteamAppForDB steamAppInfo = await SteamCmdProcessor.GetSteamInfoFromSqlite(signature.SourceExId);
            // A null from the SQLite store triggers the remote query. An empty row is not null, so
            // it does not trigger one.
            if (steamAppInfo == null)
            {
                steamAppInfo = await SteamCmdProcessor.GetAppInfoForDBDataBySteamKitAsync(signature.SourceExId);
            }

            // An app Steam does not know comes back as an empty row (no LaunchData).
            if (steamAppInfo?.LaunchData != null)
            {
                // appinfo contains registry. Formatted like so:
                // <launch>
                //    <executable>current/ActionGame2.exe</executable>
                //    <type>default</type>
                //    <config>
                //       <oslist>windows</oslist>
                //    </config>
                //    <workingdir></workingdir>
                // </launch>

                foreach (var thisLibraryFolder in libraryFolders)
                {
                    // The launch entries are fetched again for each library. Their order decides
                    // which entry is tried first within a library.
                    var steamLaunchDatas = steamAppInfo.GetLaunchData();

                    foreach (var launchData in steamLaunchDatas)
                    {
                        // With the example above, library D:\Games\steamapps\common, InstallDir
                        // ActionGame2 and executable current/ActionGame2.exe give
                        // D:\Games\steamapps\common\ActionGame2\current/ActionGame2.exe before
                        // CanonizePath. A rooted executable path would replace the library part,
                        // as Path.Combine does.
                        var candidateLaunchPath = Path.Combine(thisLibraryFolder, steamAppInfo.InstallDir, launchData.LaunchExe);
                        candidateLaunchPath = candidateLaunchPath.CanonizePath();
                        if (Directory.Exists(candidateLaunchPath))
                        {
                            signature.LaunchExe = candidateLaunchPath;

                            // An empty executable leaves the candidate as the install folder
                            // itself. In that case no launch arguments are copied.
                            if (string.IsNullOrEmpty(launchData.LaunchExe))
                            {
                                break;
                            }

                            signature.LaunchParams = launchData.LaunchArg;
                            // This break leaves only the launch-entry loop. The library loop goes
                            // on, so a later library whose candidate also exists replaces
                            // LaunchExe, and the last matching library wins.
                            break;
                        }
                    }
                }

                // The app's name is used whether or not an executable was found. A null or empty
                // name falls through to the shortcut's file name below.
                signature.DisplayName = steamAppInfo.GameName;
            }

            #endregion SteamRegistry

            #region DisplayName

            if (string.IsNullOrEmpty(signature.DisplayName))
            {
                string displayName;

                try
                {
                    displayName = Path.GetFileNameWithoutExtension(urlFilePath);
                }
                catch (Exception)
                {
                    LogMessage($"AddSteamUrlToUserGameList: Could not extract name from path - {urlFilePath}");

                    // Returning null here discards the URL and app id already set, not just the
                    // name.
                    return null;
                }

                signature.DisplayName = displayName;
            }

            if (!string.IsNullOrEmpty(signature.DisplayName))
            {
                // For example, "Game™ Title®" becomes "Game Title". The Contains check only avoids
                // the Replace calls when neither mark is present.
                if (signature.DisplayName.Contains("™") || signature.DisplayName.Contains("®"))
                {
                    signature.DisplayName = signature.DisplayName.Replace("™", string.Empty).Replace("®", string.Empty);
                }
            }

            #endregion

            return signature;
        }

        /// <summary>
        /// Does the same as the method above but always asks SteamKit, ignoring the SQLite store.
        /// It blocks synchronously on the query, and an exception from it leaves this method and
        /// ExtractGameSignatureFromSteamUrl uncaught.
        /// </summary>
        private GameSignature ExtractGameSignatureFromSteamUrlWithSteamDataNoCache(string steamPath, string urlFilePath, List<string> libraryFolders, InternetShortcut internetShortcut)
        {
            var signature = new GameSignature();

            signature.LaunchUrl = internetShortcut.Url;

            // Extract AppId
            signature.SourceExId = internetShortcut.Url.ToLower().Replace(SteamUrlPrefix, string.Empty);
            signature.SourceEx = GameSignature.GameSourceEx.STEAM;

            #region Steam From appinfo.vdf

            var appInfos = SteamCmdProcessor.GetAppInfoForDBDataBySteamKitAsync(signature.SourceExId).Result;

            // An app Steam does not know comes back without LaunchData. Only the display-name
            // fallback then runs.
            if (appInfos?.LaunchData != null)
            {
                // appinfo contains registry. Formatted like so:
                // <launch>
                //    <executable>current/ActionGame2.exe</executable>
                //    <type>default</type>
                //    <config>
                //       <oslist>windows</oslist>
                //    </config>
                //    <workingdir></workingdir>
                // </launch>

                foreach (var thisLibraryFolder in libraryFolders)
                {
                    var steamLaunchDatas = appInfos.GetLaunchData();

                    foreach (var launchData in steamLaunchDatas)
                    {
                        // The path is built as in the cached variant, and here too the last
                        // library whose candidate exists decides LaunchExe.
                        var candidateLaunchPath = Path.Combine(thisLibraryFolder, appInfos.InstallDir, launchData.LaunchExe);
                        candidateLaunchPath = candidateLaunchPath.CanonizePath();

                        if (Directory.Exists(candidateLaunchPath))
                        {
                            signature.LaunchExe = candidateLaunchPath;

                            if (string.IsNullOrEmpty(launchData.LaunchExe))
                            {
                                break;
                            }

                            signature.LaunchParams = launchData.LaunchArg;
                            break;
                        }
                    }
                }

                // The name is set even if it is empty, and the shortcut's file name then takes
                // over below.
                signature.DisplayName = appInfos.GameName;
            }

            #endregion SteamRegistry

            #region DisplayName

            if (string.IsNullOrEmpty(signature.DisplayName))
            {
                string displayName;

                try
                {
                    displayName = Path.GetFileNameWithoutExtension(urlFilePath);
                }
                catch (Exception)
                {
                    LogMessage($"AddSteamUrlToUserGameList: Could not extract name from path - {urlFilePath}");

                    return null;
                }

                signature.DisplayName = displayName;
            }

            if (!string.IsNullOrEmpty(signature.DisplayName))
            {
                if (signature.DisplayName.Contains("™") || signature.DisplayName.Contains("®"))
                {
                    signature.DisplayName = signature.DisplayName.Replace("™", string.Empty).Replace("®", string.Empty);
                }
            }

            #endregion

            return signature;
        }

        /// <summary>
        /// Finds the index-th executable of a Uplay game. First it uses configuration entries whose
        /// GameId equals gameId, preferring the offline executable and falling back to the online
        /// one. When tryRegistry is set and nothing was found, it looks up installed directories by
        /// display name, using every entry's Name and GameNameIdentifier as keys. It returns null
        /// if nothing is found.
        /// </summary>
        private UplayExtractionData ExtractUplayLaunchExe(string gameId, int index, List<UplayConfigurationData> uplayConfigurationDatas, bool tryRegistry)
        {
            string launchExe = null;
            string registryKey = null;
            string registryValue = null;

            string displayName = null;

            var correctGameData = new List<UplayConfigurationData>();

            // The fallback index is built from every configuration entry, not only those whose id
            // matched, because the registry phase matches by name alone.
            var fallbackDictionary = new Dictionary<string, List<UplayConfigurationData>>();

            foreach (var uplayConfigurationData in uplayConfigurationDatas)
            {
                // First - game id
                if (!string.IsNullOrEmpty(uplayConfigurationData.GameId) && uplayConfigurationData.GameId.Equals(gameId))
                {
                    correctGameData.Add(uplayConfigurationData);
                }

                // Second - both name and game name identifier

                List<UplayConfigurationData> list;
                // Name is used as a key directly, so an entry with a null Name makes the
                // dictionary throw ArgumentNullException, which this method does not catch.
                if (!fallbackDictionary.TryGetValue(uplayConfigurationData.Name, out list))
                {
                    list = new List<UplayConfigurationData>();
                    fallbackDictionary[uplayConfigurationData.Name] = list;
                }
                list.Add(uplayConfigurationData);

                // The identifier is added as a second key only when it differs from Name
                // (case-sensitive), so one entry is not listed twice under the same key.
                if (!string.IsNullOrEmpty(uplayConfigurationData.GameNameIdentifier) 
                    && !uplayConfigurationData.GameNameIdentifier.Equals(uplayConfigurationData.Name))
                {
                    if (!fallbackDictionary.TryGetValue(uplayConfigurationData.GameNameIdentifier, out list))
                    {
                        list = new List<UplayConfigurationData>();
                        fallbackDictionary[uplayConfigurationData.GameNameIdentifier] = list;
                    }

                    list.Add(uplayConfigurationData);
                }
            }

            foreach (var configurationData in correctGameData)
            {
                UplayConfigurationExecutable offlineExecutable = null;

                // An index past the end of the list leaves offlineExecutable null, and that entry
                // relies on its online list.
                if (configurationData.OfflineExecutable != null
                    && configurationData.OfflineExecutable.Count > index)
                {
                    offlineExecutable = configurationData.OfflineExecutable[index];
                }

                if (offlineExecutable != null)
                {
                    launchExe = offlineExecutable.GetFullPath();

                    offlineExecutable.GetRegistryKeyAndValue(offlineExecutable.DirectoryRegistry, out registryKey, out registryValue);
                    displayName = configurationData.Name;
                }

                // The online executable replaces an offline path that is empty or not an existing
                // directory. The online path is not checked for existence. If there is no online
                // executable at index, the unchecked offline path stays.
                if (string.IsNullOrEmpty(launchExe) || !Directory.Exists(launchExe))
                {
                    if (configurationData.OnlineExecutable != null)
                    {
                        UplayConfigurationExecutable onlineExecutable = null;

                        if (configurationData.OnlineExecutable.Count > index)
                        {
                            onlineExecutable = configurationData.OnlineExecutable[index];
                        }

                        if (onlineExecutable != null)
                        {
                            launchExe = onlineExecutable.GetFullPath();

                            onlineExecutable.GetRegistryKeyAndValue(onlineExecutable.DirectoryRegistry, out registryKey, out registryValue);
                            displayName = configurationData.Name;
                        }
                    }

                }

                // Found
                if (!string.IsNullOrEmpty(launchExe))
                {
                    break;
                }
            }

            // Try to find from registry if we still haven't found yet
            if (string.IsNullOrEmpty(launchExe) && tryRegistry)
            {
                // Try to find from registry details
                foreach (var uplayRegistryDirectory in uplayConfigurationDataReader.GetUplayGameDirectories().Where(g => !string.IsNullOrEmpty(g.RegistryKey) || !string.IsNullOrEmpty(g.DisplayName)))
                {
                    List<UplayConfigurationData> values;
                    if (!string.IsNullOrEmpty(uplayRegistryDirectory.DisplayName) && fallbackDictionary.TryGetValue(uplayRegistryDirectory.DisplayName, out values))
                    {
                        foreach (var uplayConfigurationData in values)
                        {
                            UplayConfigurationExecutable offlineourceExecutable = null;

                            if (uplayConfigurationData.OfflineExecutable != null && uplayConfigurationData.OfflineExecutable.Count > index)
                            {
                                offlineourceExecutable = uplayConfigurationData.OfflineExecutable[index];
                            }

                            if (offlineourceExecutable != null)
                            {
                                // The directory's own location is joined with the executable's
                                // DirectoryAppend and RelativePath, and here the file must exist.
                                var pathToCheck = uplayRegistryDirectory.GetFullPath(offlineourceExecutable.DirectoryAppend, offlineourceExecutable.RelativePath);

                                // Check if file exists
                                if (!string.IsNullOrEmpty(pathToCheck) && File.Exists(pathToCheck))
                                {
                                    launchExe = pathToCheck;

                                    offlineourceExecutable.GetRegistryKeyAndValue(offlineourceExecutable.DirectoryRegistry, out registryKey, out registryValue);
                                    // The registry key and value reported are the directory's own,
                                    // replacing what GetRegistryKeyAndValue wrote just before.
                                    registryKey = uplayRegistryDirectory.RegistryKey;
                                    registryValue = uplayRegistryDirectory.RegistryValue;
                                    displayName = uplayRegistryDirectory.DisplayName;
                                }
                            }

                            // After an offline file is found, Directory.Exists on it is false, so
                            // the online branch still runs. An existing online file then replaces
                            // the offline one.
                            if (string.IsNullOrEmpty(launchExe) || !Directory.Exists(launchExe))
                            {
                                if (uplayConfigurationData.OnlineExecutable != null)
                                {
                                    UplayConfigurationExecutable onlineExecutable = null;

                                    if (uplayConfigurationData.OnlineExecutable.Count > index)
                                    {
                                        onlineExecutable = uplayConfigurationData.OnlineExecutable[index];
                                    }

                                    if (onlineExecutable != null)
                                    {
                                        var pathToCheck = uplayRegistryDirectory.GetFullPath(onlineExecutable.DirectoryAppend, onlineExecutable.RelativePath);

                                        // Check if file exists
                                        if (!string.IsNullOrEmpty(pathToCheck) && File.Exists(pathToCheck))
                                        {
                                            launchExe = pathToCheck;

                                            registryKey = uplayRegistryDirectory.RegistryKey;
                                            registryValue = uplayRegistryDirectory.RegistryValue;
                                            displayName = uplayRegistryDirectory.DisplayName;
                                        }
                                    }
                                }
                            }

                            // Found
                            if (!string.IsNullOrEmpty(launchExe))
                            {
                                break;
                            }
                        }
                    }

                    // Found
                    if (!string.IsNullOrEmpty(launchExe))
                    {
                        // The inner break ends only the entry list for this directory, and this
                        // one stops scanning further directories.
                        break;
                    }
                }
            }

            if (!string.IsNullOrEmpty(launchExe))
            {
                // The path is canonized only here, so both phases return it in the same form.
                return new UplayExtractionData
                {
                    LaunchExe = launchExe.CanonizePath(),
                    DisplayName = displayName,
                    RegistryKey = registryKey,
                    RegistryValue = registryValue,
                };
            }

            return null;
        }

        /// <summary>
        ///     Inits the file system watcher.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="filter">The filter.</param>
        private void FileWatcherInit(string path, string filter = "MasterGameList.xml")
        {
            // Path and Filter are set before EnableRaisingEvents so that events start only for the
            // requested file. The FileSystemWatcher Path setter throws for a directory that does
            // not exist, and that is not caught here.
            if (masterGameListFileSystemWatcher != null)
            {
                LogMessage(@"Path: " + path + @" Filter: " + filter);

                masterGameListFileSystemWatcher.Path = path;
                masterGameListFileSystemWatcher.Filter = filter;
                masterGameListFileSystemWatcher.EnableRaisingEvents = true;
            }
            else
            {
                LogMessage(@"Failed - Watcher is null");
            }
        }

        /// <summary>
        ///     Finds the match in master game list.
        /// </summary>
        /// <param name="signature">The signature.</param>
        /// <returns>Returns the matching Master Game List Entry (if any) as GameProfileSchema.</returns>
        private GameSignature FindMatchInMasterGameList(GameSignature signature)
        {
            // Get file name

            string fileName;

            // A null LaunchExe gives a null fileName. That skips the exe, launch-helper and
            // registry steps but still allows the URL and folder steps.
            try
            {
                fileName = Path.GetFileName(signature.LaunchExe);
            }
            catch (Exception exception)
            {
                fileName = string.Empty;
                LogMessage($"FindMatchInMasterGameList: Failed to get FileName ({ signature.LaunchExe}) - {exception.Message}");
            }

            GameSignature matchedSignature = null;
            try
            {
                // One read lock covers every step, and any exception is logged, returning whatever
                // match had been found up to that point.
                storageLockMgl.EnterReadLock();

                // Find profile via exe & dir
                if (!string.IsNullOrEmpty(fileName))
                {
                    // The file name must equal DefaultExe exactly, while both folder checks are
                    // case-insensitive substring tests on LaunchExe. The default folder goes
                    // through ExpandPath before it is compared.
                    matchedSignature = MasterGameListDictionary.Values.FirstOrDefault(s => !string.IsNullOrEmpty(s.DefaultExe) && !string.IsNullOrEmpty(gameSignatureHelper.GetDefaultFolderArchIndependent(s)) && !string.IsNullOrEmpty(gameSignatureHelper.GetDefaultFolderExeArchIndependent(s)) && fileName.Equals(s.DefaultExe) && signature.LaunchExe.ToUpper().Contains(gameSignatureHelper.GetDefaultFolderExeArchIndependent(s).ToUpper()) && signature.LaunchExe.ToUpper().Contains(ExpandPath(gameSignatureHelper.GetDefaultFolderArchIndependent(s)).ToUpper()));
                }

                if (matchedSignature == null)
                {
                    // URL matching is limited to these three sources, on both sides, and compares
                    // LaunchUrl ignoring case.
                    if (signature.SourceEx == GameSignature.GameSourceEx.UPLAY
                        || signature.SourceEx == GameSignature.GameSourceEx.WARGAMING
                        || signature.SourceEx == GameSignature.GameSourceEx.BATTLENET)
                    {
                        matchedSignature = MasterGameListDictionary.Values.Where(g => g.SourceEx == GameSignature.GameSourceEx.UPLAY
                                                                                      || g.SourceEx == GameSignature.GameSourceEx.WARGAMING
                                                                                      || g.SourceEx == GameSignature.GameSourceEx.BATTLENET).FirstOrDefault(g => !string.IsNullOrEmpty(g.LaunchUrl) && g.LaunchUrl.Equals(signature.LaunchUrl, StringComparison.CurrentCultureIgnoreCase));
                    }
                }

                // Find profile via folder
                if (matchedSignature == null)
                {
                    matchedSignature = MasterGameListDictionary.Values.FirstOrDefault(gs =>
                    {
                        if (string.IsNullOrEmpty(gameSignatureHelper.GetDefaultFolderArchIndependent(gs)) || string.IsNullOrEmpty(gs.DefaultExe))
                        {
                            return false;
                        }

                        var defaultFolder = gameSignatureHelper.GetDefaultFolderArchIndependent(gs);
                        // "%ProgramFiles%" is 14 characters, so Remove(0, 14) drops it. For
                        // example, "%ProgramFiles%\Game\" plus "game.exe" gives "\Game\game.exe",
                        // which matches "C:\Program Files\Game\game.exe" in upper case.
                        var composedPath = defaultFolder.StartsWith("%ProgramFiles%")
                            ? $"{defaultFolder.Remove(0, 14)}{gs.DefaultExe}"
                            : $"{defaultFolder}{gs.DefaultExe}";

                        return signature.LaunchExe.ToUpper().Contains(composedPath.ToUpper());
                    });
                }

                // Find profile via LaunchHelpers
                if (!string.IsNullOrEmpty(fileName) && matchedSignature == null)
                {
                    try
                    {
                        storageLockMgl.EnterReadLock();
                        // The helper receives a new List built from the dictionary's values, not
                        // the dictionary itself.
                        matchedSignature = gameSignatureHelper.FindLaunchHelperMatch(signature,
                            MasterGameListDictionary.Values.ToList());
                    }
                    catch (Exception exception)
                    {
                        logger?.Error($"Error finding Launch Helper match: {exception.Message}", exception);
                        matchedSignature = null;
                    }
                    finally
                    {
                        if (storageLockMgl.IsReadLockHeld)
                        {
                            storageLockMgl.ExitReadLock();
                        }
                    }
                }

                // find profile via Registry & exe and match PC only
                if (!string.IsNullOrEmpty(fileName) && matchedSignature == null)
                {
                    // The registry check runs last and only when a file name exists. SystemId is
                    // passed so the helper can limit matches to this PC.
                    matchedSignature = MasterGameListDictionary.Values.FirstOrDefault(s => gameSignatureHelper.DoesExeMatchRegistryExe(s, signature.LaunchExe, SystemId));
                }
            }
            catch (Exception exception)
            {
                logger?.Error($"Error finding match in MGL: {exception.Message}", exception);
            }
            finally
            {
                if (storageLockMgl.IsReadLockHeld)
                {
                    storageLockMgl.ExitReadLock();
                }
            }

            // Null means no step matched or an exception stopped the search first.
            return matchedSignature;
        }

        /// <summary>
        /// Fills in a missing Steam id on each stored game setting. It builds a GUID-to-signature
        /// map from the local list and then the extended user list, reads the settings file under
        /// the write lock, and copies SourceExId into INFO_SteamId when the matched game is from
        /// Steam. The whole file is then written back. Errors are logged and not rethrown.
        /// </summary>
        private void FixGameSettingsListSettings(string appName, string gslFile, string gslRigFile, string userId)
        {
            try
            {
                LogMessageFormat("Fixing GSL Overlay Settings for {0}", appName);

                var gameSignatures = GetLocalGameList(userId);
                var extendedGameSignatures = GetUserGameList(userId, true);

                var dictionary = new Dictionary<Guid, GameSignature>();
                if (gameSignatures != null)
                {
                    foreach (var gSignature in gameSignatures)
                    {
                        // Extended user entries are added second, so for a GUID present in both
                        // lists, the user entry replaces the local one.
                        dictionary[gSignature.EntryGUID] = gSignature;
                    }
                }

                if (extendedGameSignatures != null)
                {
                    foreach (var gSignature in extendedGameSignatures)
                    {
                        dictionary[gSignature.EntryGUID] = gSignature;
                    }
                }

                // The write lock is taken before the file is read, so no other holder of
                // storageLockGsl can get in between the read and the rewrite.
                storageLockGsl.EnterWriteLock();
                GameSettingsList gsList;
                if (File.Exists(gslFile))
                {
                    // A separate Aes instance is created and disposed for the read and for the
                    // write.
                    using (var aes = CreateAes())
                    {
                        gsList = serializers.CryptoXmlSerializer.DeserializePath<GameSettingsList>(aes, gslFile, false);
                    }
                }
                else
                {
                    // A missing file leaves gsList null, so nothing is written and no file is
                    // created.
                    gsList = null;
                }

                if (gsList != null)
                {
                    foreach (var gSettings in gsList.SettingsList)
                    {
                        // We call this not because we need the result, but want to see if the initial SteamID is there 
                        gSettings.GetIsOverlayOn(appName);

                        // We failed to see the steam id while getting the status, lets set it
                        if (string.IsNullOrEmpty(gSettings.INFO_SteamId))
                        {
                            GameSignature gSignature;
                            if (dictionary.TryGetValue(gSettings.INFO_EntryGUID, out gSignature))
                            {
                                // Non-Steam games get an empty string, which still counts as
                                // missing, so those entries are looked at again on every run.
                                gSettings.INFO_SteamId = (gSignature.SourceEx == GameSignature.GameSourceEx.STEAM) ? gSignature.SourceExId : string.Empty;
                            }
                        }
                    }

                    using (var aes = CreateAes())
                    {
                        // The file is rewritten even when no entry changed.
                        serializers.CryptoXmlSerializer.Serialize(aes, gsList, gslFile);
                    }
                }
            }
            catch (Exception e)
            {
                LogMessageFormat("FixGameSettingsListOverlaySettings threw an exception: {0}", e.Message);
            }
            finally
            {
                // The IsWriteLockHeld check covers failures before EnterWriteLock, such as an
                // exception from GetLocalGameList.
                if (storageLockGsl.IsWriteLockHeld)
                {
                    storageLockGsl.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Returns the game's default folder without a leading "%ProgramFiles%". For Steam folders,
        /// it also cuts everything before the segment that sits just above CommonInstallDir. An
        /// empty default folder gives an empty string.
        /// </summary>
        private string GetComposedDefaultFolder(GameSignature gameSignature)
        {
            if (string.IsNullOrEmpty(gameSignatureHelper.GetDefaultFolderArchIndependent(gameSignature)))
            {
                return string.Empty;
            }

            var returnString = gameSignatureHelper.GetDefaultFolderArchIndependent(gameSignature).StartsWith("%ProgramFiles%") ? gameSignatureHelper.GetDefaultFolderArchIndependent(gameSignature).Remove(0, 14) : gameSignatureHelper.GetDefaultFolderArchIndependent(gameSignature);

            // The folder is lowercased before the test, so it matches only if SteamAppsFolder
            // appears in lowercase form.
            if (returnString.ToLower().Contains(SteamAppsFolder))
            {
                if (returnString.ToCharArray()[0] == '\\')
                {
                    returnString = returnString.Remove(0, 1);
                }

                var find = returnString.Split(Path.DirectorySeparatorChar);
                for (var i = 0; i < find.Length; i++)
                {
                    if (find.Length > 1 && find[i].Equals(CommonInstallDir, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // For example, for Steam\A\C\Game\, where A is SteamAppsFolder and C is
                        // CommonInstallDir, the segment before C is A. A is first found at index
                        // 6, and Remove leaves A\C\Game\. IndexOf takes the first occurrence of
                        // that text anywhere in the string.
                        var index = returnString.IndexOf(find[i - 1]);
                        returnString = returnString.Remove(0, index);
                    }
                }
            }

            return returnString;
        }

        /// <summary>
        /// Picks a display name for a signature from the executable's version info. It tries
        /// FileDescription, then ProductName (each skipped if it contains "SETUP" in any case),
        /// then InternalName, then the file name. A directory uses its own name, and the ™ and ®
        /// marks are removed at the end.
        /// </summary>
        private string GetCorrectDisplayName(GameSignature gameSignature)
        {
            var displayName = string.Empty;

            if (!string.IsNullOrEmpty(gameSignature.LaunchExe) && File.Exists(gameSignature.LaunchExe))
            {
                // For example, a FileDescription of "Game Setup" is skipped, and a ProductName of
                // "Game™" then becomes "Game".
                var versionInfo = FileVersionInfo.GetVersionInfo(gameSignature.LaunchExe);

                if (!string.IsNullOrEmpty(versionInfo.FileDescription) && !versionInfo.FileDescription.ToUpper().Contains("SETUP"))
                {
                    displayName = versionInfo.FileDescription;
                }
                else if (!string.IsNullOrEmpty(versionInfo.ProductName) && !versionInfo.ProductName.ToUpper().Contains("SETUP"))
                {
                    displayName = versionInfo.ProductName;
                }
                else if (!string.IsNullOrEmpty(versionInfo.InternalName))
                {
                    displayName = versionInfo.InternalName;
                }
                else
                {
                    displayName = Path.GetFileNameWithoutExtension(gameSignature.LaunchExe);
                }
            }
            else if (Directory.Exists(gameSignature.LaunchExe))
            {
                // A .app bundle has no version resource: its name is the display name.
                displayName = Path.GetFileNameWithoutExtension(gameSignature.LaunchExe);
            }

            // When LaunchExe is empty, or names neither a file nor a directory, the result stays
            // an empty string.
            if(!string.IsNullOrEmpty(displayName))
            {
                if (displayName.Contains("™") || displayName.Contains("®"))
                {
                    displayName = displayName.Replace("™", string.Empty).Replace("®", string.Empty);
                }
            }

            return displayName;
        }

        /// <summary>
        ///     Gets the executing assembly directory.
        /// </summary>
        /// <returns>Returns the Resources directory beside the executing assembly's directory.</returns>
        private string GetExecutingAssemblyDirectory()
        {
            // For an assembly at C:\App\bin\lib.dll this returns C:\App\Resources. If the
            // assembly's directory does not exist, that directory is returned unchanged.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var dir = new DirectoryInfo(path);
            if (dir.Exists)
            {
                // Use the Resources directory in the parent directory
                path = Path.Combine(dir.Parent.FullName, "Resources");
            }

            return path;
        }

        /// <summary>
        /// This and the helpers below put a machineId-suffixed name under the user's folder, so
        /// each machine keeps its own files. Each name with "Enc" has a partner without it,
        /// returned by the Rig variant.
        /// </summary>
        private string GetExtendedLocalGameList(string userId)
        {
            return Path.Combine(GetUserFolder(userId), $"ExtendedLocalGameListEnc_{machineId}.xml");
        }

        private string GetExtendedLocalGameListRig(string userId)
        {
            return Path.Combine(GetUserFolder(userId), $"ExtendedLocalGameList_{machineId}.xml");
        }

        private string GetGameHistoryListPath(string userId)
        {
            // The history list has only this one name here, with no "Enc" partner.
            return Path.Combine(GetUserFolder(userId), $"GameHistoryList_{machineId}.xml");
        }

        private string GetGameSettingsListPath(string userId)
        {
            return Path.Combine(GetUserFolder(userId), $"GameSettingsListEnc_{machineId}.xml");
        }

        private string GetGameSettingsListRigPath(string userId)
        {
            return Path.Combine(GetUserFolder(userId), $"GameSettingsList_{machineId}.xml");
        }

        /// <summary>
        ///     Gets the GSS backup XML filename.
        /// </summary>
        /// <param name="gameListType">Type of the game list.</param>
        /// <param name="fullPath">if set to <c>true</c> [full path].</param>
        /// <returns>Returns the GSS file name.</returns>
        private string GetGssBackupXmlFilename(GameListType gameListType, bool fullPath, string userId)
        {
            // Gives the backup copy of each list under the fixed GssDataBackup tree rather than
            // the user folder, except the master list, which has the same path in both methods.
            // With fullPath false, only the file name is returned, such as
            // UserGameList_<machineId>.xml.
            string filePath;

            switch (gameListType)
            {
                case GameListType.MASTER_LIST:
                    filePath = "C:\\ProgramData\\Ixtelin\\GameScanner\\MasterGameList.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.LOCAL_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameManager3\\GssDataBackup\\LocalGameList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.USER_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameManager3\\GssDataBackup\\{userId}\\UserGameList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.SETTINGS_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameManager3\\GssDataBackup\\{userId}\\GameSettingsList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.HISTORY_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameManager3\\GssDataBackup\\{userId}\\GameHistoryList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                default:
                    // Any enum value not listed throws instead of producing a path.
                    throw new ArgumentOutOfRangeException(nameof(gameListType));
            }

            if (!fullPath)
            {
                return Path.GetFileName(filePath);
            }

            return filePath;
        }

        /// <summary>
        /// Gets the GSS XML filename.
        /// </summary>
        /// <param name="gameListType">Type of the game list.</param>
        /// <param name="fullPath">if set to <c>true</c> [full path].</param>
        /// <param name="userId">The user identifier.</param>
        /// <returns>Returns the GSS file name.</returns>
        private string GetGssXmlFilename(GameListType gameListType, bool fullPath, string userId)
        {
            // Gives the working copy of each list under the fixed Data tree. User-specific lists
            // go in a subfolder named after userId, and the logged text for each case is the
            // chosen path.
            string filePath;

            switch (gameListType)
            {
                case GameListType.MASTER_LIST:
                    filePath = "C:\\ProgramData\\Ixtelin\\GameScanner\\MasterGameList.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.LOCAL_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameScanner\\Data\\LocalGameList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.USER_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameScanner\\Data\\{userId}\\UserGameList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.SETTINGS_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameScanner\\Data\\{userId}\\GameSettingsList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                case GameListType.HISTORY_LIST:
                    filePath = $"C:\\ProgramData\\Ixtelin\\GameScanner\\Data\\{userId}\\GameHistoryList_{machineId}.xml";
                    LogMessage("GetGssXmlFilename: " + filePath);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(gameListType));
            }

            // Path.GetFileName removes every directory, so callers that need the user subfolder
            // must ask for the full path.
            if (!fullPath)
            {
                return Path.GetFileName(filePath);
            }

            return filePath;
        }

        private string GetLocalGameListPath(string userId)
        {
            // Same folder and suffix as the other list paths; the LocalGameList name differs from
            // GetLocalGameListRigPath only by "Enc".
            return Path.Combine(GetUserFolder(userId), $"LocalGameListEnc_{machineId}.xml");
        }

        private string GetLocalGameListRigPath(string userId)
        {
            return Path.Combine(GetUserFolder(userId), $"LocalGameList_{machineId}.xml");
        }

        /// <summary>
        /// Gets the process path.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="filenames">The filenames.</param>
        /// <param name="ignoreSystemProcesses">if set to <c>true</c>, Pids 0 and 4 will be ignored because they are system processes that cannot be queried (Win8.1 or later (or some new Win10 kernel version?).</param>
        /// <returns>Returns the process path (if gettable).</returns>
        private string GetProcessPath(Process process, HashSet<string> filenames, bool ignoreSystemProcesses = true)
        {
            // With the flag set, PIDs 0 and 4 return null before any other query.
            if (ignoreSystemProcesses)
            {
                // Check for Pid 0 (systemIdleProcess) and 4 (System)
                // on Win8.1 cannot query at all
                if (process.Id == 0 || process.Id == 4)
                {
                    return null;
                }
            }

            var specialFilenames = processExtractor.GetSpecialFileNames();

            var processName = checkProcessName(process);

            // The caller's filenames are checked against the name returned by checkProcessName,
            // while the special names are checked against the raw ProcessName. A process listed in
            // neither set returns null without querying its path.
            if (!filenames.Contains(processName) && !specialFilenames.Contains(process.ProcessName))
            {
                return null;
            }

            string instanceExe = null;

            try
            {
                // If this lookup fails, the error is logged with the PID and null is returned, so
                // callers cannot tell a failure from a process they skipped.
                instanceExe = processExtractor.GetFilePath(process);
            }
            catch (Exception exception)
            {
                LogMessageFormat("Error getting path for PID ({0}) using WMI: {1}", process.Id, exception.Message);
            }
            return instanceExe;
        }
    }
}
