using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Returns the installed Mac app games as a list of MacAppGame.
    /// </summary>
    public interface IMacAppReader
    {
        List<MacAppGame> GetInstalledGames();
    }
}
