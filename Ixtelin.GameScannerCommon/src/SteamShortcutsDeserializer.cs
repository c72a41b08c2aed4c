/*
 * Parses a Steam shortcuts file as text into SteamShortcut objects. The whole file is read, split
 * into records on '\x2', and each record is split into tokens on '\0' and '\x1'. A known tag token
 * takes the token after it as its value. Read errors are logged and give an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Ixtelin.GameScannerCommon
{
    public class SteamShortcutsDeserializer : ISteamShortcutsDeserializer
    {
        private readonly ILog logger;
        private static readonly char NUL = '\0';
        private static readonly char STX = '\x2';
        private static readonly char SOH = '\x1';


        private static readonly string AppNameTag = "AppName";
        private static readonly string ExePathTag = "exe";
        private static readonly string StartDirectoryTag = "StartDir";

        public SteamShortcutsDeserializer(ILog logger)
        {
            this.logger = logger;
        }

        public List<SteamShortcut> Deserialize(string filepath)
        {
            string data;
            var output = new List<SteamShortcut>();
            try
            {
                // FileShare.ReadWrite lets the file open while another process still has it open
                // for writing.
                using (Stream stream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (TextReader reader = new StreamReader(stream))
                {
                    data = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                if (logger != null) {
                    logger.ErrorFormat(
                        "Error deserializing Steam Shortcuts: {0}\r\nPath: {1}",
                        ex.Message, 
                        filepath);
                }
                // An empty string makes the split below yield no records, so the method returns an
                // empty list.
                data = string.Empty;
            }

            var games = data.Split(new [] { STX }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var game in games)
            {
                var values = game.Split(new[] {NUL, SOH}, StringSplitOptions.RemoveEmptyEntries);
                var index = 0;
                var maxIndex = values.Length - 1;
                var shortcut = new SteamShortcut();
                // Index moves past a matched tag's value as well, so a value is never checked as a
                // tag. A tag in the last position has no value and is ignored.
                for (; index <= maxIndex; index++)
                {
                    var tag = values[index];
                    // Tags match case-insensitively under the current culture, so appname or EXE
                    // also match.
                    if (tag.Equals(AppNameTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        index++;
                        if (index <= maxIndex)
                        {
                            shortcut.Name = values[index].Replace("\"", string.Empty);
                        }
                    }
                    else if (tag.Equals(ExePathTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        index++;
                        if (index <= maxIndex)
                        {
                            // Quotes are removed, so "C:\g\a.exe" is stored as C:\g\a.exe.
                            shortcut.ExePath = values[index].Replace("\"", string.Empty);
                        }
                    }
                    else if (tag.Equals(StartDirectoryTag, StringComparison.CurrentCultureIgnoreCase))
                    {
                        index++;
                        if (index <= maxIndex)
                        {
                            shortcut.StartDirectory = values[index].Replace("\"", string.Empty);
                        }
                    }
                }
                // A record missing any one of name, executable or start directory is dropped.
                if (!string.IsNullOrEmpty(shortcut.Name) && !string.IsNullOrEmpty(shortcut.ExePath) && !string.IsNullOrEmpty(shortcut.StartDirectory))
                {
                    output.Add(shortcut);
                }
            }

            return output;
        } 
    }
}
