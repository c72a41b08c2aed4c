/*
 * Lists installed itch.io games by querying the app's SQLite database, joining caves to games.
 * Each row's verdict JSON becomes an ItchVerdictData whose GetPath picks the executable. Only rows
 * whose executable exists on disk become ItchIoGameData. Errors are logged, never thrown.
 */
using Microsoft.Data.Sqlite;
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class ItchIoGamesDataReader : IItchIoGamesDataReader
    {
        private readonly ILog logger;

        private readonly IPathWrapper pathWrapper;

        private readonly ISerializers serializers;

        /// <summary>
        /// Column order matters: the reader takes the verdict from 0, the cave ID from 1 and the
        /// title from 4, and reads columns 2 and 3 nowhere.
        /// </summary>
        private static readonly string SqlQuery = "SELECT c.verdict, c.id, c.game_id, g.id, g.title FROM caves c, games g WHERE c.game_id = g.id";

        public ItchIoGamesDataReader(IPathWrapper pathWrapper, ISerializers serializers, ILog logger)
        {
            this.pathWrapper = pathWrapper;
            this.serializers = serializers;
            this.logger = logger;
        }

        /// <summary>
        ///     Retrieves list of installed Itch.io games.
        /// </summary>
        /// <returns></returns>
        public List<ItchIoGameData> GetInstalledGames()
        {
            string dbPath = ""; 

            //check if database file exists
            if (!pathWrapper.FileExists(dbPath))
            {
                this.logger?.Debug("Itch.io db not found: " + dbPath);
                return new List<ItchIoGameData>();
            }

            this.logger?.Debug("Itch.io db found: " + dbPath);

            var result = new List<ItchIoGameData>();
            // The catch sits outside the connection, so an error on any row ends the whole scan
            // but keeps the games already added.
            try
            {
                //load game list from sqlite database
                using (var connection = new SqliteConnection($"Data Source={dbPath}"))
                {
                    connection.Open();

                    using (SqliteCommand db_command = connection.CreateCommand())
                    {
                        db_command.CommandText = SqlQuery;
                        db_command.CommandType = CommandType.Text;
                        SqliteDataReader query = db_command.ExecuteReader();

                        while (query.Read())
                        {
                            string jsonData = query.GetString(0);
                            // Column 1 is c.id, so the Id stored on each game is the cave's row
                            // ID, not g.id.
                            string gameId = query.GetString(1);
                            string title = query.GetString(4);

                            if (!string.IsNullOrEmpty(title))
                            {
                                // Trademark signs are stripped: "Game™" becomes "Game". A title
                                // made only of such signs becomes empty, and the check below then
                                // skips the row.
                                if (title.Contains("™") || title.Contains("®"))
                                {
                                    title = title.Replace("™", string.Empty).Replace("®", string.Empty);
                                }
                            }

                            // Rows lacking an ID, a title or a verdict are skipped before any JSON
                            // is parsed.
                            if (!string.IsNullOrEmpty(gameId) && (!string.IsNullOrEmpty(title)) && (!string.IsNullOrEmpty(jsonData)))
                            {
                                var verdict = serializers.JsonSerializer.DeserializeString<ItchVerdictData>(jsonData);
                                var executablePath = verdict?.GetPath();

                                // A verdict that yields no path, or a path to a file that is not
                                // there, drops the game.
                                if (!string.IsNullOrEmpty(executablePath) && pathWrapper.FileExists(executablePath))
                                {
                                    var itchGame = new ItchIoGameData(gameId, title, executablePath);
                                    result.Add(itchGame);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.logger?.Error("Error reading Itch.io game data: " + ex.Message, ex);
            }

            // Builds one debug message headed by the count, followed by each title on its own
            // line.
            var sb = new StringBuilder($"Games found in Itch.io db ({result.Count}): ");
            foreach (var itchIoGameData in result)
            {
                sb.AppendLine(itchIoGameData.Title);
            }

            this.logger?.Debug(sb);
            return result;
        }
    }
}
