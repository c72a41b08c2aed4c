/*
 * Matches a game's executable against a list of GOG install records, each holding a launcher path,
 * launch parameters, title and registry location. VerifyGameSource takes that list from
 * GetGogData, normalises each non-empty launcher path and compares it with LaunchExe, ignoring
 * case. The first equal path sets the GOG Galaxy source and copies the record's launch and
 * registry details into the signature, and the search stops there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Intended to match against GOG registry entries, but GetGogData returns an empty list, so
    /// VerifyGameSource always returns the incoming source.
    /// </summary>
    public class ManuallyAddedGogSource : IManuallyAddedSource
    {
        #region Classes

        /// <summary>
        /// One install record held as plain strings: LauncherPath is the value compared, and the
        /// other properties are copied onto the signature when it matches.
        /// </summary>
        private class GogRegistryData
        {
            #region Properties

            public string LauncherPath
            {
                get;
                set;
            }

            public string LaunchParams
            {
                get;
                set;
            }

            public string RegistryKey
            {
                get;
                set;
            }

            public string RegistryValue
            {
                get;
                set;
            }

            public string Title
            {
                get;
                set;
            }

            #endregion
        }

        #endregion

        #region Fields

        private static readonly string GogRegistryKey = @"SOFTWARE\GOG.com\Games\";

        private static readonly string LauncherPathKey = "exe";

        private static readonly string LaunchParamsKey = "launchParam";

        private static readonly string TitleKey = "gameName";
        private readonly ILog logger;
        private readonly IPathWrapper pathWrapper;
        private readonly IRegistryWrapper registryWrapper;

        #endregion

        #region Constructor

        public ManuallyAddedGogSource(ILog logger, IRegistryWrapper registryWrapper, IPathWrapper pathWrapper)
        {
            this.logger = logger;
            this.registryWrapper = registryWrapper;
            this.pathWrapper = pathWrapper;
        }

        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            // Unlike the other sources there is no empty-LaunchExe guard before Equals below.
            var gogData = GetGogData();
            foreach (var gogInstallGameData in gogData)
            {
                // Empty paths are skipped before new Uri, which throws on a null or empty string.
                if (!string.IsNullOrEmpty(gogInstallGameData.LauncherPath))
                {
                    var launcherPathValue = Path.GetFullPath(new Uri(gogInstallGameData.LauncherPath).LocalPath);

                    if (gameSignature.LaunchExe.Equals(launcherPathValue, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The title is copied only when non-empty, so an existing DisplayName is
                        // not blanked by a record without one.
                        if (!string.IsNullOrEmpty(gogInstallGameData.Title))
                        {
                            gameSignature.DisplayName = gogInstallGameData.Title;
                        }

                        newSource = GameSignature.GameSourceEx.GOGGALAXY;
                        // On a match LaunchExe is replaced with the raw registry value, not the
                        // normalised path it was compared against.
                        gameSignature.LaunchExe = gogInstallGameData.LauncherPath;
                        // LaunchParams and both registry fields are assigned unconditionally, so a
                        // null value in the record replaces what the signature held.
                        gameSignature.LaunchParams = gogInstallGameData.LaunchParams;
                        gameSignature.RegistryKey = gogInstallGameData.RegistryKey;
                        gameSignature.RegistryPathKeyName = gogInstallGameData.RegistryValue;
                        // The first matching record wins; later records are not examined.
                        break;
                    }
                }
            }

            return newSource;
        }

        #endregion

        #region Private Methods

        private List<GogRegistryData> GetGogData()
        {
            return new List<GogRegistryData>();
        }

        #endregion
    }
}
