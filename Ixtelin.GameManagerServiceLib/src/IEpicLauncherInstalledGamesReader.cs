/*
 * Declares two views of installed Epic games: launcher records and locally found manifests.
 */
using System.Collections.Generic;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IEpicLauncherInstalledGamesReader
    {
        List<EpicInstalledGame> GetInstalledGames();

        List<EpicGameManifest> GetLocalInstalledEpicGames();
    }
}
