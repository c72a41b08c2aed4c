/*
 * Locates the Steam data folder under the user's profile and reads its libraryfolders.vdf into a
 * SteamLibraryFolders object. The VDF text is converted to JSON by the injected deserializers. The
 * injected JSON serializer then parses it, first as SteamLibraryFolders and, if that yields
 * nothing usable, as SteamLibraryFolders2, which is converted to the same type. The registry key
 * strings are fixed at construction and exposed read-only. All logging goes through LogMessage,
 * which prefixes each message and drops it when no logger was given.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using log4net;
using Ixtelin.GameScannerCommon;
using Unity;

namespace Ixtelin.GameManagerServiceLib
{
    public class SteamHelper : ISteamHelper
    {
        private readonly ISteamDataDeserializers deserializers;
        private readonly ILog logger;
        private readonly IRegistryWrapper registryWrapper;
        private readonly ISerializers serializers;
        /// <summary>
        /// These defaults apply unless the six-argument constructor replaces them.
        /// </summary>
        private readonly string steamCurrentUserRegistryKey = @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam\";
        private readonly string steamLocalMachineRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam\";
        /// <summary>
        /// This path is relative. It is always combined with the user profile folder, so it
        /// resolves to &lt;profile&gt;/Library/Application Support/Steam.
        /// </summary>
        private readonly string steamLocalApplicationPath = @"Library/Application Support/Steam";
        private readonly string steamLocalRunPath = "/Applications/Steam.app";

        /// <summary>
        /// Marks this overload as the constructor Unity uses when it resolves SteamHelper.
        /// </summary>
        [InjectionConstructor]
        public SteamHelper(ILog logger,
            ISteamDataDeserializers deserializers,
            ISerializers serializers,
            IRegistryWrapper registryWrapper)
        {
            this.logger = logger;
            this.deserializers = deserializers;
            this.serializers = serializers;
            this.registryWrapper = registryWrapper;

            // Because the six-argument constructor chains here first, these lines log the default
            // keys, not the overriding ones it assigns afterwards.
            LogMessage("Steam Current User Registry Key" + SteamCurrentUserRegistryKey);
            LogMessage("Steam Local Machine Registry Key" + SteamLocalMachineRegistryKey);
        }

        public SteamHelper(ILog logger,
            ISteamDataDeserializers deserializers,
            ISerializers serializers,
            IRegistryWrapper registryWrapper,
            string steamCurrentUserRegistryKey,
            string steamLocalMachineRegistryKey) :
            this(logger, deserializers, serializers, registryWrapper)
        {
            this.steamCurrentUserRegistryKey = steamCurrentUserRegistryKey;
            this.steamLocalMachineRegistryKey = steamLocalMachineRegistryKey;
        }

        public string SteamCurrentUserRegistryKey => steamCurrentUserRegistryKey;

        public string SteamLocalMachineRegistryKey => steamLocalMachineRegistryKey;

        public SteamLibraryFolders GetLibraryFolders(string steamPath)
        {
            // The path is built from the profile folder, not from the steamPath argument. For
            // example, a profile folder of P gives P/Library/Application Support/Steam/steamapps.
            string steamAppsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), steamLocalApplicationPath, @"steamapps");

            // Returns null when the steamapps folder is missing, and likewise when the .vdf file
            // is missing.
            if (!Directory.Exists(steamAppsPath)) return null;

            string libraryFolders = Path.Combine(steamAppsPath, @"libraryfolders.vdf");

            if (!File.Exists(libraryFolders)) return null;

            string libraryFoldersString;

            // Any failure while reading or converting the file is swallowed. It leaves
            // libraryFoldersString null, and that null is passed on to the JSON deserializer.
            try
            {
                using (FileStream fs = new FileStream(libraryFolders, FileMode.Open, FileAccess.Read))
                using (TextReader tr = new StreamReader(fs))
                {
                    string vdfdata = tr.ReadToEnd();
                    libraryFoldersString = deserializers.SteamDataToJsonConvertSerializer.Convert(vdfdata);
                }
            }
            catch (Exception)
            {
                libraryFoldersString = null;
            }

            SteamLibraryFolders steamLibraryFoldersStructure = serializers.JsonSerializer.DeserializeString<SteamLibraryFolders>(libraryFoldersString);

            // A null ContentStatsID is taken to mean that the JSON did not fit the first layout,
            // so the second layout is tried on the same string.
            if (steamLibraryFoldersStructure == null || steamLibraryFoldersStructure.ContentStatsID == null)
            {
                steamLibraryFoldersStructure = GetSteamLibraryFolders2(libraryFoldersString);
            }

            if (steamLibraryFoldersStructure == null) return null;

            // MainLibraryFolder is the steamapps folder itself, not the Steam root folder.
            steamLibraryFoldersStructure.MainLibraryFolder = steamAppsPath;

            return steamLibraryFoldersStructure;
        }

        /// <summary>
        /// Parses the JSON as the alternate SteamLibraryFolders2 layout and converts it to
        /// SteamLibraryFolders. It returns null if that parse yields nothing.
        /// </summary>
        private SteamLibraryFolders GetSteamLibraryFolders2(string libraryFoldersString)
        {
            SteamLibraryFolders2 steamLibraryFolders2Structure = serializers.JsonSerializer.DeserializeString<SteamLibraryFolders2>(libraryFoldersString);

            if (steamLibraryFolders2Structure == null) return null;
            return steamLibraryFolders2Structure.ConvertToSteamLibraryFolders();
        }

        public string GetSteamPath()
        {
            LogMessage("Detecting Steam Path");
            // The path is built without checking that it exists on disk.
            string steamPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), steamLocalApplicationPath);

            if (string.IsNullOrEmpty(steamPath))
            {
                LogMessage("Detecting Steam Path not found");
            }
            else
            {
                LogMessage($"Detecting Steam Path found: {steamPath}");
            }


            return steamPath;
        }

        /// <summary>
        /// Prefixes the message with "SteamHelper: " and writes it at Debug level. The message is
        /// dropped when the logger is null.
        /// </summary>
        private void LogMessage(string message)
        {
            string messageForLog = string.Format("SteamHelper: {0}", message);

            if (logger != null)
            {
                logger.Debug(messageForLog);
            }
        }
    }
}
