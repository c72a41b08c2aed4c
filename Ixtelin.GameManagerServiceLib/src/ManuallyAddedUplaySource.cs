/*
 * Reads the installed Uplay games and checks each game's offline executable, then its online
 * executable, against the signature's LaunchExe. A match sets the Uplay source and copies the
 * game's name into DisplayName, and the first matching game ends the search. Otherwise the
 * incoming source is returned unchanged.
 */
using System;
using System.Linq;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Marks a game as UplayManuallyAdded when its executable equals the first offline or online
    /// executable of an installed Uplay game.
    /// </summary>
    public class ManuallyAddedUplaySource : IManuallyAddedSource
    {
        #region Fields

        private readonly ILog logger;
        private readonly IUplayConfigurationDataReader uplayConfigurationDataReader;

        #endregion

        #region Constructor
        public ManuallyAddedUplaySource(IUplayConfigurationDataReader uplayConfigurationDataReader, ILog logger)
        {
            this.uplayConfigurationDataReader = uplayConfigurationDataReader;
            this.logger = logger;
        }
        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            // The incoming source is the default result, which the manager treats as no change and
            // passes on to the next source.
            var newSource = gameSignature.SourceEx;

            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var installedGames = uplayConfigurationDataReader.GetUplayData(false);

            foreach (var installedGame in installedGames)
            {
                // A non-matching offline executable goes on to the online executable.
                if (installedGame.OfflineExecutable != null && installedGame.OfflineExecutable.Any())
                {
                    // Only the first listed executable is compared; a null result never equals a
                    // non-empty LaunchExe.
                    var launchExePath = installedGame.OfflineExecutable.FirstOrDefault()?.GetFullPath();
                    if (gameSignature.LaunchExe.Equals(launchExePath, StringComparison.CurrentCultureIgnoreCase))
                    {
                        newSource = GameSignature.GameSourceEx.UPLAY;
                        gameSignature.DisplayName = installedGame.Name;
                        break;
                    }
                }

                // A null or empty online list is skipped, so a game with neither list is passed
                // over without a comparison.
                if (installedGame.OnlineExecutable != null && installedGame.OnlineExecutable.Any())
                {
                    var launchExePath = installedGame.OnlineExecutable.FirstOrDefault()?.GetFullPath();
                    // For example, with an offline path "C:\U\a.exe" and an online path
                    // "C:\U\b.exe", a LaunchExe of "C:\U\b.exe" fails the first test but matches
                    // here and yields UPLAY.
                    if (!gameSignature.LaunchExe.Equals(launchExePath, StringComparison.CurrentCultureIgnoreCase))
                        continue;

                    newSource = GameSignature.GameSourceEx.UPLAY;
                    gameSignature.DisplayName = installedGame.Name;
                    // Only DisplayName is copied on a match; the launch URL, GUID and registry
                    // fields are left as they were.
                    break;
                }
            }

            return newSource;
        }
        #endregion
    }
}
