/*
 * Declares a reader that returns the Twitch games installed on this machine as a list of game
 * data.
 */
using System.Collections.Generic;
using System.Text.Json;
using log4net.Repository.Hierarchy;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface ITwitchGamesDataReader
    {
        List<TwitchGameData> GetInstalledGames();
    }
}
