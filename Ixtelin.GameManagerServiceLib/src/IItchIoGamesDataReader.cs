using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Returns the installed itch.io games as a list of ItchIoGameData.
    /// </summary>
    public interface IItchIoGamesDataReader
    {
        List<ItchIoGameData> GetInstalledGames();
    }
}
