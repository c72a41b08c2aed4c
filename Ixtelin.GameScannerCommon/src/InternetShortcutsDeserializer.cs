/*
 * Parses an internet shortcut file line by line into an InternetShortcut, collecting the URL= and
 * IconFile= entries. A read error, or a file with neither entry, yields null instead of an object,
 * and errors are logged when a logger is present.
 */
using System;
using System.IO;
using log4net;

namespace Ixtelin.GameScannerCommon
{
    public class InternetShortcutsDeserializer : IInternetShortcutsDeserializer
    {
        private static readonly string IconFileTag = "IconFile=";
        private static readonly string UrlTag = "URL=";
        private readonly ILog logger;

        public InternetShortcutsDeserializer(ILog logger)
        {
            this.logger = logger;
        }

        public InternetShortcut Deserialize(string filepath)
        {
            var shortcut = new InternetShortcut();

            var foundInternetShortcutTag = false;

            try
            {
                using (var file = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                {
                    using (var reader = new StreamReader(file))
                    {
                        var line = reader.ReadLine();
                        while (line != null)
                        {
                            // Matching is case-sensitive and only at the start of a line, so
                            // "url=" or an indented key is ignored. A later matching line
                            // overwrites an earlier value.
                            if (line.StartsWith(UrlTag))
                            {
                                // Replace removes every occurrence of the tag, not just the
                                // prefix: "URL=a?URL=b" becomes "a?b".
                                shortcut.Url = line.Replace(UrlTag, string.Empty);
                                foundInternetShortcutTag = true;
                            }
                            else if (line.StartsWith(IconFileTag))
                            {
                                shortcut.IconFile = line.Replace(IconFileTag, string.Empty);
                                foundInternetShortcutTag = true;
                            }

                            line = reader.ReadLine();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                {
                    logger.ErrorFormat("Error deserializing Internet Shortcuts: {0}\r\nPath: {1}", e.Message, filepath);
                }

                shortcut = null;
            }

            // This check runs after the catch, so a readable file that has neither tag also gives
            // null.
            if (!foundInternetShortcutTag)
            {
                shortcut = null;
            }

            return shortcut;
        }
    }
}
