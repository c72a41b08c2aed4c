using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public abstract class GameScannerStrategySteamBase : GameScannerStrategyBase
    {
        protected static readonly string SteamIconFolder = @"steam\games";
        private string steamPath;
        private string steamExePath;
        protected string SteamExePath
        {
            get
            {
                return steamExePath;
            }
        }

        protected string SteamPath
        {
            get
            {
                return steamPath;
            }
        }

        /// <summary>
        /// Per-game data returned by GameSteamInfo. SteamDynamicSearch copies it into GameSignature
        /// fields.
        /// </summary>
        protected class SteamGameInfo
        {
            public string DisplayName { get; set; }
            public string IconPath { get; set; }
            public string InstallLocation { get; set; }
            public string Publisher { get; set; }
            public string SteamId { get; set; }
            public string UrlInfo { get; set; }
        }

        protected GameScannerStrategySteamBase(IGameScannerStrategyDependencies dependencies) : base(dependencies)
        {
        }

        protected override void AddFoundGame(
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameScanListData gameScanListData,
            string userId,
            string validPath,
            GameSignature gameSignature,
            GameSignature.DetectMethod detectingMethod)
        {
            string foundValidPath = validPath;

            // Only Steam signatures that carry a Steam id are enriched. Every other signature
            // reaches the base AddFoundGame unchanged.
            if (gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM && !string.IsNullOrEmpty(gameSignature.SourceExId))
            {
                Guid EntryGuid = CreateEntryGuid(GameSignature.GameSourceEx.STEAM, gameSignature.SourceExId);
                // An id already in the SteamId mapping keeps the guid stored there; otherwise the
                // guid derived from STEAM and the id is used. GetOrAdd runs only when the key
                // exists, so this method never adds to the mapping.
                if (gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].ContainsKey(gameSignature.SourceExId))
                {
                    EntryGuid = gameScanListData.SpecialGuidMappings[GameScanGuidMapping.SteamId].GetOrAdd(gameSignature.SourceExId, EntryGuid);
                }
                else
                {
                    EntryGuid = CreateEntryGuid(GameSignature.GameSourceEx.STEAM, gameSignature.SourceExId);
                }

                gameSignature.EntryGUID = EntryGuid;
                gameSignature.LaunchUrl = "steam://rungameid/" + gameSignature.SourceExId;
                // Publisher is looked up only when a RegistryKey is present and Manufacturer is
                // empty, so a publisher already set by the scan is kept.
                if (!string.IsNullOrEmpty(gameSignature.RegistryKey) && string.IsNullOrEmpty(gameSignature.Manufacturer))
                {
                    gameSignature.Manufacturer = GetSteamPublisher(gameSignature.SourceExId);
                }
                // The icon is replaced when the current path is empty or points to a missing file,
                // and only if the Steam icon itself exists.
                if (string.IsNullOrEmpty(gameSignature.DisplayIconPath) || !File.Exists(gameSignature.DisplayIconPath))
                {
                    string steamIconPath = GetSteamIconPath(gameSignature.SourceExId);
                    if (File.Exists(steamIconPath))
                    {
                        string iconFolder = gameListAndSettingsManager.GetIconFolder(userId);

                        string fileName;
                        try
                        {
                            // If no file name can be extracted, the copy is skipped and
                            // DisplayIconPath stays as it was.
                            fileName = Path.GetFileName(steamIconPath);
                        }
                        catch (Exception)
                        {
                            fileName = string.Empty;
                        }

                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string newDisplayIconPath = Path.Combine(iconFolder, fileName);

                            if (!Directory.Exists(iconFolder))
                            {
                                Directory.CreateDirectory(iconFolder);
                            }

                            try
                            {
                                // Overwrite is true, so a rescan replaces an icon of the same name
                                // in the user's folder.
                                File.Copy(steamIconPath, newDisplayIconPath, true);
                            }
                            catch(Exception)
                            {

                            }

                            gameSignature.DisplayIconPath = newDisplayIconPath;
                        }
                    }
                }
            }

            base.AddFoundGame(gameListAndSettingsManager, gameScanListData, userId, foundValidPath, gameSignature, detectingMethod);
        }

        protected virtual void DetectSteamPath()
        {
            // The Steam folder comes from the SteamHelper dependency. The app path is the fixed
            // /Applications/Steam.app location.
            steamPath = Dependencies.SteamHelper.GetSteamPath();

            try
            {
                steamExePath = Path.Combine("/Applications", "Steam.app");
            }
            catch (Exception ex)
            {
                LogMessage($"GameStrategyBase: Exception thrown - {ex.Message}");
            }
        }

        protected virtual List<SteamGameInfo> GameSteamInfo()
        {
            return new List<SteamGameInfo>();
        }

        /// <summary>
        /// Each of the four lookups passes a value name and an empty-string default to
        /// GetSteamRegistryValue, so overriding that one method changes all of them.
        /// </summary>
        protected virtual string GetSteamDisplayName(string steamId)
        {
            return GetSteamRegistryValue(steamId, "DisplayName", string.Empty);

        }

        protected virtual string GetSteamIconPath(string steamId)
        {
            return GetSteamRegistryValue(steamId, "DisplayIcon", string.Empty);
        }

        protected virtual string GetSteamInstallLocation(string steamId)
        {
            return GetSteamRegistryValue(steamId, "InstallLocation", string.Empty);
        }

        protected virtual string GetSteamPublisher(string steamId)
        {
            return GetSteamRegistryValue(steamId, "Publisher", string.Empty);
        }

        protected virtual string GetSteamRegistryValue(string steamId, string path, string defaultValue)
        {
            return null;
        }
    }
}
