/*
 * Looks for the Twitch games SQLite database under the user's application support directory. When
 * the file exists, it queries the Id and ProductTitle columns of DbSet row by row and strips
 * trademark and registered signs from each title. A missing file and any error while reading are
 * logged rather than thrown. The method finishes by logging the count and the titles held in its
 * result list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;
using log4net;
using System.Text;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class TwitchGamesDataReader : ITwitchGamesDataReader
    {
        private static readonly string FilePathRegistryValue = "DisplayIcon";
        private static readonly string SqlQuery = "SELECT Id, ProductTitle FROM DbSet";
        /// <summary>
        /// The doubled braces are format escapes, so string.Format wraps its argument in literal
        /// braces: an argument X gives a key ending in Uninstall\{X}.
        /// </summary>
        private static readonly string UninstallRegistryKeyStringFormat = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{{{0}}}";

        private readonly ILog logger;
        private readonly IPathWrapper pathWrapper;
        private readonly IRegistryWrapper registryWrapper;

        public TwitchGamesDataReader(IPathWrapper pathWrapper, IRegistryWrapper registryWrapper, ILog logger)
        {
            this.pathWrapper = pathWrapper;
            this.registryWrapper = registryWrapper;
            this.logger = logger;
        }
        /// <inheritdoc />

        public List<TwitchGameData> GetInstalledGames()
        {
            var appSupportPath = GMSUtil.GetUserApplicationSupportDirectory();
            var databaseFile = Path.Combine(appSupportPath, "Twitch", "Games", "Sql", "GameInstallInfo.sqlite");

            // A missing database is not an error; it is logged and a new empty list is returned.
            if (!pathWrapper.FileExists(databaseFile))
            {
                logger?.Debug("Twitch db not found: " + databaseFile);
                return new List<TwitchGameData>();
            }
            else
            {
                logger?.Debug("Twitch db found: " + databaseFile);
            }

            var result = new List<TwitchGameData>();
            try
            {
                // The using blocks dispose the connection and command even when a read throws.
                using (var connection = new SqliteConnection("Data Source=" + databaseFile))
                {
                    connection.Open();
                    using (SqliteCommand reader = connection.CreateCommand())
                    {
                        reader.CommandText = SqlQuery;
                        reader.CommandType = CommandType.Text;
                        SqliteDataReader dataReader = reader.ExecuteReader();
                        while (dataReader.Read())
                        {
                            string gameId = dataReader.GetString(0);
                            string gameName = dataReader.GetString(1);

                            if (!string.IsNullOrEmpty(gameName))
                            {
                                // For example, "Game™ Name®" becomes "Game Name" after both
                                // replacements.
                                if (gameName.Contains("™") || gameName.Contains("®"))
                                {
                                    gameName = gameName.Replace("™", string.Empty).Replace("®", string.Empty);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure such as a locked or malformed database is logged with its exception,
                // and the list built so far is still returned.
                logger?.Error("Error reading Twitch game data: " + e.Message, e);
            }

            // The count comes first, then AppendLine puts each title on its own line.
            var gamesList = new StringBuilder($"Games found in Twitch db ({result.Count}): ");
            foreach (var game in result)
            {
                gamesList.AppendLine(game.Title);
            }
            logger?.Debug(gamesList);

            return result;
        }
    }
}
