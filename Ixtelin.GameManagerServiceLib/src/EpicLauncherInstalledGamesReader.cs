/*
 * Finds Epic Games launcher installs under the user profile's Library/Application Support folders
 * in two ways. GetInstalledGames reads the launcher's LauncherInstalled.dat list through the
 * injected serializer. GetLocalInstalledEpicGames parses each *.item manifest in the launcher's
 * Manifests folder. On bad data neither method throws; each logs the failure and returns an empty
 * or partial list.
 */
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class EpicLauncherInstalledGamesReader : IEpicLauncherInstalledGamesReader
    {
        public EpicLauncherInstalledGamesReader(IPathWrapper pathWrapper, IRegistryWrapper registryWrapper, IJsonSerializer jsonSerializer, ILog logger)
        {
            this.pathWrapper = pathWrapper;
            this.jsonSerializer = jsonSerializer;
            this.logger = logger;
        }

        public List<EpicInstalledGame> GetInstalledGames()
        {
            // Starts as empty data, so a missing folder or file still ends in an empty list.
            var result = new EpicLauncherInstalledData();

            var userFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            try
            {
                // The Data folder only serves as a sign that the launcher is present; the list
                // file itself is read from the UnrealEngineLauncher folder.
                var installedData = Path.Combine(userFolderPath, EpicGamesDataIntallPath, "Data");
                //check if path exist
                if (pathWrapper.DirectoryExists(installedData))
                {
                    //read launcherinstalled.dat file
                    var launcherInstalledDataPath = Path.Combine(userFolderPath, EpicGamesUnrealEngineLauncherPath, "LauncherInstalled.dat");
                    if (pathWrapper.FileExists(launcherInstalledDataPath))
                    {
                        result = jsonSerializer.DeserializePath<EpicLauncherInstalledData>(launcherInstalledDataPath);
                    }
                }
            }
            catch (Exception exc)
            {
                result = new EpicLauncherInstalledData();
                logger?.Error($"Error reading Epic Games Launcher installed games data: {exc.Message}", exc);
            }
            // Null data or a null InstallationList becomes an empty list, so callers never receive
            // null.
            return result?.InstallationList ?? new List<EpicInstalledGame>();
        }

        public List<EpicGameManifest> GetLocalInstalledEpicGames()
        {
            var result = new List<EpicGameManifest>();
            var userFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var installedData = Path.Combine(Path.Combine(userFolderPath, EpicGamesDataIntallPath, "Data"), "Manifests");
            if (!Directory.Exists(installedData))
            {
                return result;
            }

            var files = Directory.GetFiles(installedData, "*.item");
            // Each file is parsed in its own try block, so a malformed manifest is logged and
            // skipped while the remaining files are still read.
            foreach (var file in files)
            {
                try
                {
                    // Parsed with JsonConvert directly rather than the injected serializer; a file
                    // whose JSON is null yields null and is not added.
                    EpicGameManifest manifest = JsonConvert.DeserializeObject<EpicGameManifest>(File.ReadAllText(file));

                    if (manifest != null)
                    {
                        result.Add(manifest);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    logger.Error($"Failed to parse Epic installed game manifest: {file}");
                }
            }

            return result;
        }

        /// <summary>
        /// Both paths are relative to the user profile folder; Path.Combine copes with the trailing
        /// slash on the first.
        /// </summary>
        private static readonly string EpicGamesDataIntallPath = "Library/Application Support/Epic/EpicGamesLauncher/";
        private static readonly string EpicGamesUnrealEngineLauncherPath = "Library/Application Support/Epic/UnrealEngineLauncher";

        private readonly IJsonSerializer jsonSerializer;
        private readonly ILog logger;
        private readonly IPathWrapper pathWrapper;
    }
}
