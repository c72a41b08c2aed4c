/*
 * Checks whether a game signature's launch executable matches the client or launcher path of a
 * list of registry-style records, and on a match marks it as ARC and copies title, launch and
 * registry details onto it. VerifyGameSource walks the records from GetArcData in order and stops
 * at the first match, testing the client path before the launcher path within each record. The
 * signature's fields are changed in place, but its source is only returned, so the caller must
 * apply it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixtelin.GameScannerCommon;
using log4net;
namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedArcSource : IManuallyAddedSource
    {
        private readonly ILog logger;
        public ManuallyAddedArcSource(ILog logger)
        {
            this.logger = logger;
        }

        private static readonly string ArcRegistryKey = @"SOFTWARE\Perfect World Entertainment\Core\";
        private static readonly string ClientKey = @"CLIENT_PATH";
        private static readonly string InstallPathKey = @"INSTALL_PATH";
        private static readonly string LauncherKey = @"LAUNCHER_PATH";

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            // Starts from the signature's current source, so when nothing matches the result
            // equals what it already had; SourceEx itself is never set here.
            GameSignature.GameSourceEx source = gameSignature.SourceEx;
            foreach (ArcRegistryData data in GetArcData())
            {
                if (!string.IsNullOrEmpty(data.ClientPath))
                {
                    string cPath = Path.GetFullPath(new Uri(data.ClientPath).LocalPath);
                    // Only the record's path is normalised; LaunchExe is compared as stored,
                    // case-insensitively under the current culture.
                    if (gameSignature.LaunchExe.Equals(cPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(data.Title))
                        {
                            gameSignature.DisplayName = data.Title;
                        }
                        source = GameSignature.GameSourceEx.ARC;
                        gameSignature.LaunchHelper = data.LauncherPath;
                        gameSignature.RegistryKey = data.RegistryKey;
                        gameSignature.RegistryPathKeyName = data.RegistryValue;
                        // The first match wins, so later records and this record's launcher check
                        // are skipped.
                        break;
                    }
                }
                // Reached only when the client path is empty or did not match.
                if (!string.IsNullOrEmpty(data.LauncherPath))
                {
                    string lPath = Path.GetFullPath(new Uri(data.LauncherPath).LocalPath);
                    if (gameSignature.LaunchExe.Equals(lPath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(data.Title))
                        {
                            gameSignature.DisplayName = data.Title;
                        }
                        source = GameSignature.GameSourceEx.ARC;
                        gameSignature.LaunchHelper = data.LauncherPath;
                        gameSignature.RegistryKey = data.RegistryKey;
                        gameSignature.RegistryPathKeyName = data.RegistryValue;
                        // On a launcher match, LaunchExe moves to the client when that file
                        // exists, so the signature ends with the client as LaunchExe and the
                        // launcher as LaunchHelper.
                        if (!string.IsNullOrEmpty(data.ClientPath) && File.Exists(data.ClientPath))
                        {
                            gameSignature.LaunchExe = data.ClientPath;
                        }
                        break;
                    }
                }
            }
            return source;
        }
        private List<ArcRegistryData> GetArcData()
        {
            return new List<ArcRegistryData>() { };
        }
        /// <summary>
        /// Holds one record for VerifyGameSource; a non-empty Title replaces the signature's
        /// DisplayName on a match.
        /// </summary>
        private class ArcRegistryData
        {
            public string ClientPath { get; set; }
            public string InstallPath { get; set; }
            public string LauncherPath { get; set; }
            public string RegistryKey { get; set; }
            public string RegistryValue { get; set; }
            public string Title { get; set; }
        }
    }
}
