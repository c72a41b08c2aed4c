/*
 * Recognises a manually added Bethesda game by checking whether its launch executable lies under
 * the path of any game reported by the injected reader. On the first match it returns BETHESDA. It
 * also overwrites the signature's display name, icon path, registry key and registry value with
 * the installed game's data. LaunchUrl is filled only when the signature had none. Without a match
 * the signature is left unchanged and its current source is returned.
 */
using System;
using Ixtelin.GameScannerCommon;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedBethesdaSource : IManuallyAddedSource
    {
        #region Fields

        private readonly IBethesdaGamesReader bethesdaGamesReader;
        private readonly ILog logger;
        #endregion

        #region Constructor

        public ManuallyAddedBethesdaSource(IBethesdaGamesReader bethesdaGamesReader, ILog logger)
        {
            this.bethesdaGamesReader = bethesdaGamesReader;
            this.logger = logger;
        }

        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
           var newSource = gameSignature.SourceEx;

            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var bethesdaGameDatas = bethesdaGamesReader.GetInstalledGames();
            foreach (var installedGame in bethesdaGameDatas)
            {
                // A case-insensitive prefix test rather than exact equality, so any executable
                // inside the install folder, including subfolders, counts. The first matching game
                // wins.
                if (gameSignature.LaunchExe.StartsWith(installedGame.Path, StringComparison.CurrentCultureIgnoreCase))
                {
                    newSource = GameSignature.GameSourceEx.BETHESDA;

                    // An existing LaunchUrl is kept. Only an empty one is taken from the installed
                    // game.
                    if (String.IsNullOrEmpty(gameSignature.LaunchUrl))
                    {
                        gameSignature.LaunchUrl = installedGame.GetLaunchUrl();
                    }

                    gameSignature.DisplayName = installedGame.DisplayName;
                    gameSignature.DisplayIconPath = installedGame.IconPath;
                    gameSignature.RegistryKey = installedGame.RegistryKey;
                    gameSignature.RegistryPathKeyName = installedGame.RegistryValue;
                    break;
                }
            }

            return newSource;
        }
        #endregion
    }
}
