/*
 * Marks a manually added game as EPIC when its launch executable lies under the install location
 * of any game from the injected Epic reader. When nothing matches, the signature's current source
 * is returned. On a match, the only other change to the signature is filling an empty LaunchUrl
 * from the installed game.
 */
using System;
using Ixtelin.GameScannerCommon;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedEpicSource : IManuallyAddedSource
    {
        #region Fields

        private readonly IEpicLauncherInstalledGamesReader epicLauncherInstalledGamesReader;
        private readonly ILog logger;
        #endregion

        #region Constructor
        public ManuallyAddedEpicSource(IEpicLauncherInstalledGamesReader epicLauncherInstalledGamesReader, ILog logger)
        {
            this.epicLauncherInstalledGamesReader = epicLauncherInstalledGamesReader;
            this.logger = logger;
        }
        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var installedGames = epicLauncherInstalledGamesReader.GetInstalledGames();

            foreach (var installedGame in installedGames)
            {
                // A prefix comparison ignoring case, so an executable in any subfolder of
                // InstallLocation matches. The first matching game ends the search.
                if (gameSignature.LaunchExe.StartsWith(installedGame.InstallLocation, StringComparison.CurrentCultureIgnoreCase))
                {
                    newSource = GameSignature.GameSourceEx.EPIC;

                    // A LaunchUrl already set on the signature is left untouched.
                    if (!String.IsNullOrEmpty(gameSignature.LaunchUrl))
                        break;

                    gameSignature.LaunchUrl = installedGame.GetLaunchUrl();
                    break;
                }

            }

            return newSource;
        }
        #endregion

    }
}
