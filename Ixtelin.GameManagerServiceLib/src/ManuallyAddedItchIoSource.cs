/*
 * Marks a manually added game as ITCHIO when its launch executable equals, ignoring case, the file
 * path of a game from the injected itch.io reader. The first match also replaces the signature's
 * GameGUID with the parsed game Id and its display name with the game title. Without a match,
 * nothing changes and the current source is returned.
 */
using System;
using Ixtelin.GameScannerCommon;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedItchIoSource : IManuallyAddedSource
    {
        #region Fields

        private readonly IItchIoGamesDataReader itchIoGamesDataReader;
        private readonly ILog logger;

        #endregion

        #region Constructor

        public ManuallyAddedItchIoSource(IItchIoGamesDataReader itchIoGamesDataReader, ILog logger)
        {
            this.itchIoGamesDataReader = itchIoGamesDataReader;
            this.logger = logger;
        }
        #endregion

        #region Public Methods

        public GameSignature.GameSourceEx VerifyGameSource(GameSignature gameSignature)
        {
            var newSource = gameSignature.SourceEx;

            if (String.IsNullOrEmpty(gameSignature.LaunchExe))
                return newSource;

            var itchIoGameDatas = itchIoGamesDataReader.GetInstalledGames();
            foreach (var installedGame in itchIoGameDatas)
            {
                // Requires exact path equality, unlike the prefix tests used for Bethesda and Epic
                // games.
                if (gameSignature.LaunchExe.Equals(installedGame.FilePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    newSource = GameSignature.GameSourceEx.ITCHIO;
                    // Guid.Parse throws FormatException when Id is not in a GUID format, and the
                    // exception leaves this method. Setting the source first does not help,
                    // because it is a local until the return.
                    gameSignature.GameGUID = Guid.Parse(installedGame.Id);
                    gameSignature.DisplayName = installedGame.Title;
                    break;
                }
            }

            return newSource;
        }
        #endregion
    }
}
