/*
 * Declares one call that returns the installed Bethesda games as a list.
 */
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IBethesdaGamesReader
    {
        List<BethesdaGameData> GetInstalledGames();
    }
}
