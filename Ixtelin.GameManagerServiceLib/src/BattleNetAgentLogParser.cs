/*
 * Pulls per-game JSON blocks out of an agent log and deserializes them into BattleNetGameDataV2
 * objects. ParseLog copies the file into memory and looks for request lines that name a game. For
 * each one it gathers the lines that follow into a single JSON string until the braces balance.
 * The caller's ConcurrentDictionary holds the newest request time per game name, so calls that
 * share it collect only requests newer than those already recorded.
 */
using Ixtelin.GameScannerCommon;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ixtelin.GameManagerServiceLib
{
    public class BattleNetAgentLogParser : IBattleNetAgentLogParser
    {
        /// <summary>
        /// Marks a request line; the text after its last occurrence in the line is taken as the
        /// game name.
        /// </summary>
        private static readonly string GameDataStartTag = "Request GET /game/";

        private readonly IJsonSerializer serializer;

        public BattleNetAgentLogParser(IJsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        /// <summary>
        /// Dictionary entries are written as soon as a request line is seen, before its block is
        /// read or deserialized. They stay in place even if the read then throws or deserialization
        /// yields null.
        /// </summary>
        public List<BattleNetGameDataV2> ParseLog(string filePath, ConcurrentDictionary<string, DateTime> concurrentHashtable)
        {
            var games = new List<BattleNetGameDataV2>();
            var gameDataList = new List<string>();
            try
            {
                byte[] fileBytes;
                // FileShare.ReadWrite lets the log be opened while another process still has it
                // open for writing; parsing then runs on the in-memory copy.
                using (var inputStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fileBytes = new byte[inputStream.Length];
                    inputStream.Read(fileBytes, 0, (int)inputStream.Length);
                }

                using (var memoryStream = new MemoryStream(fileBytes))
                using (TextReader textReader = new StreamReader(memoryStream))
                {
                    var line = textReader.ReadLine();
                    var openBracketsCount = 0;
                    var closedBracketsCount = 0;
                    do
                    {
                        //parse
                        // start with "Request GET /game/"
                        if (!string.IsNullOrEmpty(line) && line.Contains(GameDataStartTag))
                        {
                            openBracketsCount = 0;
                            closedBracketsCount = 0;

                            var gameNameArray = line.Split(new string[] { GameDataStartTag }, StringSplitOptions.RemoveEmptyEntries);
                            // For a line shaped "[I <timestamp>] Request GET /game/<name>", the
                            // first piece of this split is the timestamp text. If that does not
                            // parse, the first space-separated token is tried, and
                            // DateTime.MinValue is used when both fail.
                            var gameStartTimeArray = line.Split(new string[] { "[I ", "]" }, StringSplitOptions.RemoveEmptyEntries);
                            var startTimeArray = line.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            var gameName = gameNameArray.Last();
                            var gameStartTime = gameStartTimeArray.FirstOrDefault();

                            DateTime dateTimeParsed;
                            bool stringToBeParsed = true;
                            if (!DateTime.TryParse(gameStartTime, out dateTimeParsed))
                            {
                                if (!DateTime.TryParse(startTimeArray.FirstOrDefault(), out dateTimeParsed))
                                {
                                    dateTimeParsed = DateTime.MinValue;
                                }
                            }

                            // TryAdd succeeds for a name not yet recorded. Otherwise the block is
                            // taken only if this request is strictly newer, so re-parsing the same
                            // log, where the times are equal, skips every block already collected.
                            if (!concurrentHashtable.TryAdd(gameName, dateTimeParsed))
                            {
                                concurrentHashtable.TryGetValue(gameName, out DateTime currentDateTime);

                                if (dateTimeParsed > currentDateTime)
                                {
                                    stringToBeParsed = true;
                                    // TryUpdate replaces the stored time only while it still
                                    // equals the value just read.
                                    concurrentHashtable.TryUpdate(gameName, dateTimeParsed, currentDateTime);
                                }
                                else
                                {
                                    stringToBeParsed = false;
                                    line = textReader.ReadLine();
                                }
                            }

                            if (stringToBeParsed)
                            {
                                do
                                {
                                    line = textReader.ReadLine();
                                } while (!string.IsNullOrEmpty(line) && line.Contains("{"));

                                var sb = new StringBuilder();
                                // Response Code most definitely is a '{'
                                sb.AppendLine("{");
                                // The count starts at one for the brace appended above, so
                                // collection ends when the following lines hold one more '}' than
                                // '{'. Example: for the lines "a": {, then }, then }, the counts
                                // go 2/0, 2/1, 2/2, and all three lines are appended.
                                openBracketsCount++;

                                line = textReader.ReadLine();

                                // A null or empty line also ends the block, and whatever was
                                // gathered so far becomes the JSON string.
                                while (!string.IsNullOrEmpty(line) && (openBracketsCount != closedBracketsCount))
                                {
                                    for (int z = 0; z < line.Length; z++)
                                    {
                                        // Nested things
                                        if (line[z] == '{')
                                        {
                                            openBracketsCount++;
                                        }

                                        if (line[z] == '}')
                                        {
                                            closedBracketsCount++;
                                        }
                                    }

                                    sb.AppendLine(line);
                                    // The line read after the block closes is left for the outer
                                    // loop to check, so a request line directly after a block is
                                    // still found.
                                    line = textReader.ReadLine();
                                }

                                // we have all the json for this game...
                                gameDataList.Add(sb.ToString());
                            }
                        }
                        else
                        {
                            line = textReader.ReadLine();
                        }

                    } while (line != null);
                }
            }
            catch (Exception) //text could not be found
            {
                // Any failure while reading, including a missing file, discards every block
                // collected so far, and an empty list is returned.
                gameDataList = new List<string>();
            }

            // Blocks are deserialized in the order they stand in the log.
            foreach (var dataString in gameDataList)
            {
                BattleNetGameDataV2 battleNetGameData = serializer.DeserializeString<BattleNetGameDataV2>(dataString);
                if (battleNetGameData != null)
                {
                    games.Add(battleNetGameData);
                }
            }

            return games;
        }
    }
}
