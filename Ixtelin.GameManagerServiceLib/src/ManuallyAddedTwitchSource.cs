/*
 * Reads the installed Twitch games on each call and compares their file paths one by one with the
 * signature's LaunchExe. The first equal path decides the result and fills in the launch URL,
 * GUID, title and registry details. With no match or an empty LaunchExe, the incoming source comes
 * back and the signature is untouched.
 */
using System;
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Marks a game as TwitchManuallyAdded when its executable equals a Twitch installed file path,
    /// and copies that game's details.
    /// </summary>
    public class ManuallyAddedTwitchSource : IManuallyAddedSource
    {
        #region Fields

        private readonly ILog logger;
        private readonly ITwitchGamesDataReader twitchGamesDataReader;

        #endregion

        #region Constructor

        public ManuallyAddedTwitchSource(ITwitchGamesDataReader twitchGamesDataReader, ILog logger)
        {
            this.twitchGamesDataReader = twitchGamesDataReader;
            this.logger = logger;
        }

        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            // Returning here means the reader is not queried at all for an empty executable.
            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var twitchGameDatas = twitchGamesDataReader.GetInstalledGames();
            foreach (var installedGame in twitchGameDatas)
            {
                // Whole-path equality ignoring case, so another executable in the same install
                // folder does not match.
                if (gameSignature.LaunchExe.Equals(installedGame.FilePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    newSource = GameSignature.GameSourceEx.TWITCH;
                    // An existing launch URL is kept; the reader's URL fills only an empty one.
                    if (String.IsNullOrEmpty(gameSignature.LaunchUrl))
                    {
                        gameSignature.LaunchUrl = installedGame.GetLaunchUrl();
                    }

                    // Guid.Parse throws on an Id that is not a GUID; nothing here catches it.
                    gameSignature.GameGUID = Guid.Parse(installedGame.Id);
                    // Title and registry values overwrite the signature's fields even when they
                    // are null or empty.
                    gameSignature.DisplayName = installedGame.Title;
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
