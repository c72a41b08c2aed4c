/*
 * Parses Uplay's YAML-style configuration text by hand, turning each game section into a
 * UplayConfigurationData. ExtractUplayData reads the whole file, splits it at lines beginning
 * "root:", and scans each section line by line. While scanning, it remembers the current
 * executable list and the last executable created, so that later tags such as append: or
 * working_directory: attach to it. Afterwards the name is resolved through the localization
 * tables, the game id comes from executables' registry paths via ExtractGameId, and ExtractValue
 * pulls values from key: value lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class UplayConfigurationParser : IUplayConfigurationParser
    {
        private static readonly string AppendTag = "append:";
        private static readonly string GameIdPrefix = "Ubisoft\\Launcher\\Installs\\";
        /// <summary>
        /// Matches the installs key, a run of digits and a trailing backslash; ExtractGameId strips
        /// GameIdPrefix and that backslash to leave the digits.
        /// </summary>
        private static readonly Regex GameIdRegex = new Regex(@"Ubisoft\\Launcher\\Installs\\[0-9]+\\");
        private static readonly string GameNameIdentifierTag = "game_identifier:";
        private static readonly string LocalizationsDefaultKey = "default";
        private static readonly string LocalizationsTag = "localizations:";
        private static readonly string NameTag = "name:";
        private static readonly string OfflineGameTag = "offline:";
        private static readonly string OnlineGameTag = "online:";
        /// <summary>
        /// "- path:" always starts a new executable, while the bare "path:" form is accepted only
        /// as the first path after an online: or offline: tag or at the start of a section.
        /// </summary>
        private static readonly string PathTag = "- path:";
        private static readonly string PathTag2 = "path:";
        private static readonly string RegisterTag = "register:";
        private static readonly string RelativeTag = "relative:";
        /// <summary>
        /// The leading newline means only a "root:" at the start of a line splits sections; text
        /// before the first such line forms its own section, which is kept only if a name is found
        /// in it.
        /// </summary>
        private static readonly string RootTag = "\nroot:";
        private static readonly string ThirdPartyTag = "third_party_platform:";
        private static readonly string WorkingDirectoryTag = "working_directory:";
        private readonly IRegistryWrapper registryWrapper;

        public UplayConfigurationParser(IRegistryWrapper registryWrapper)
        {
            this.registryWrapper = registryWrapper;
        }

        /// <inheritdoc />

        public List<UplayConfigurationData> ExtractUplayData(string filePath)
        {
            List<UplayConfigurationData> result = new List<UplayConfigurationData>();
            // The current culture name, such as "en-US", is the key into the localization tables,
            // which compare keys ignoring case.
            var culture = CultureInfo.CurrentCulture.ToString();
            char[] delim = new char[] { '"' };

            try
            {
                string gameData;
                // FileShare.ReadWrite lets the file be read while another process holds it open
                // for writing.
                using (Stream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (TextReader tr = new StreamReader(stream))
                    {
                        gameData = tr.ReadToEnd();
                    }
                }

                // RemoveEmptyEntries drops empty chunks, such as the one between two adjacent
                // section markers.
                string[] games = gameData.Split(new string[] { RootTag }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var yamlGame in games)
                {
                    using (StringReader stringReader = new StringReader(yamlGame))
                    {
                        // All state below is per section: firstPath allows a bare path: line,
                        // executable is the last executable created, and configurationExecutables
                        // is whichever of the online or offline lists was opened last.
                        bool firstPath = true;
                       
                        string readCultureTag;
                        string cultureTag = null;
                        string cultureAttribute = null;
                        string localName = null;
                        string thirdPartyPlatform = null;
                        string gameNameIdentifier = null;

                        List<UplayConfigurationExecutable> onlineExecutables = null;
                        List<UplayConfigurationExecutable> offlineExecutables = null;
                        UplayConfigurationExecutable executable = null;

                        List<UplayConfigurationExecutable> configurationExecutables = default(List<UplayConfigurationExecutable>);
                        Dictionary<string, Dictionary<string, string>> allLocalizations = new Dictionary<string, Dictionary<string, string>>(StringComparer.CurrentCultureIgnoreCase);

                        // In a do-while, continue jumps to the condition, so blank lines are
                        // skipped, and the loop ends only when ReadLine returns null at the end of
                        // the section.
                        do
                        {
                            readCultureTag = stringReader.ReadLine();
                            if (string.IsNullOrEmpty(readCultureTag))
                            {
                                continue;
                            }

                            // Tags are matched on trimmed text, so indentation does not matter
                            // here; the localizations block reads untrimmed lines because it
                            // depends on indentation.
                            readCultureTag = readCultureTag.Trim();

                            if (readCultureTag.StartsWith(NameTag))
                            {
                                // Only the first name line that yields a value is used. Splitting
                                // on quotes turns name: "l1" into three parts and takes l1, while
                                // an unquoted name: Foo gives one part and the text after the tag.
                                // A line with a single quote gives two parts, so localName stays
                                // empty and a later name: line is tried.
                                if (string.IsNullOrEmpty(localName))
                                {
                                    string[] parts = readCultureTag.Split(delim);
                                    if (parts.Length >= 3)
                                    {
                                        localName = parts[1];
                                    }
                                    else if (parts.Length == 1)
                                    {
                                        localName = readCultureTag.Replace(NameTag, string.Empty).Trim();
                                    }

                                    // The name is kept as cultureAttribute and as the prefix
                                    // cultureTag, so a later line such as "l1: Real Title" can
                                    // replace it. That branch is checked after every tag branch
                                    // and only while localName still equals cultureAttribute, so
                                    // the first match wins.
                                    cultureTag = localName + ":";
                                    cultureAttribute = localName;
                                }
                            }
                            else if (readCultureTag.StartsWith(OnlineGameTag))
                            {
                                // Each online: or offline: tag starts a fresh list and makes it
                                // the target for following paths; a repeated tag replaces the
                                // earlier list.
                                onlineExecutables = configurationExecutables = new List<UplayConfigurationExecutable>();
                                firstPath = true;
                            }
                            else if (readCultureTag.StartsWith(OfflineGameTag))
                            {
                                offlineExecutables = configurationExecutables = new List<UplayConfigurationExecutable>();
                                firstPath = true;
                            }
                            else if (readCultureTag.StartsWith(AppendTag))
                            {
                                // append: applies to the most recently created executable, and
                                // only its first append: value is kept.
                                if (executable != null && string.IsNullOrEmpty(executable.DirectoryAppend))
                                {
                                    executable.DirectoryAppend = ExtractValue(readCultureTag);
                                }
                            }
                            else if (readCultureTag.StartsWith(PathTag) || (firstPath && readCultureTag.StartsWith(PathTag2)))
                            {
                                firstPath = false;

                                // A path that comes before any online: or offline: tag has no list
                                // to join and is ignored.
                                if (configurationExecutables != null)
                                {
                                    executable = new UplayConfigurationExecutable(this.registryWrapper);
                                    configurationExecutables.Add(executable);

                                    // The line after a path tag is read and consumed here:
                                    // relative: and register: both set RelativePath, and any other
                                    // line is dropped without reaching the branches below.
                                    readCultureTag = stringReader.ReadLine();
                                    if (!string.IsNullOrEmpty(readCultureTag))
                                    {
                                        readCultureTag = readCultureTag.Trim();
                                        if (readCultureTag.StartsWith(RelativeTag))
                                        {
                                            if (executable != null && string.IsNullOrEmpty(executable.RelativePath))
                                            {
                                                executable.RelativePath = ExtractValue(readCultureTag);
                                            }
                                        }
                                        else if (readCultureTag.StartsWith(RegisterTag))
                                        {
                                            if (executable != null && string.IsNullOrEmpty(executable.RelativePath))
                                            {
                                                executable.RelativePath = ExtractValue(readCultureTag);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (readCultureTag.StartsWith(WorkingDirectoryTag))
                            {
                                // working_directory: expects its register: value on the next line
                                // and attaches it to the last executable created; that next line
                                // is consumed either way.
                                readCultureTag = stringReader.ReadLine();
                                if (!string.IsNullOrEmpty(readCultureTag))
                                {
                                    readCultureTag = readCultureTag.Trim();
                                    if (readCultureTag.StartsWith(RegisterTag))
                                    {
                                        if (executable != null && string.IsNullOrEmpty(executable.DirectoryRegistry))
                                        {
                                            executable.DirectoryRegistry = ExtractValue(readCultureTag);
                                        }
                                    }
                                }
                            }
                            else if (readCultureTag.StartsWith(ThirdPartyTag))
                            {
                                // The platform name comes from the following line, so "  name: X"
                                // gives X; at the end of the section ReadLine returns null,
                                // ExtractValue turns that into null, and the outer loop ends.
                                readCultureTag = stringReader.ReadLine();

                                thirdPartyPlatform = ExtractValue(readCultureTag);
                            }
                            else if (readCultureTag.StartsWith(LocalizationsTag))
                            {
                                // Reads raw lines. A line indented by two or three spaces names a
                                // locale: '  "en-US":' gives en-US after colons, quotes and spaces
                                // are trimmed. A line indented by four or more spaces is a key:
                                // value pair for that locale, and such pairs are ignored until a
                                // locale has been named.
                                string activeCultureKey = null;
                                // The block ends at an empty line or at the first line not
                                // starting with two spaces; that line has already been consumed,
                                // and a null line also ends the outer loop.
                                do
                                {
                                    readCultureTag = stringReader.ReadLine();
                                    if (string.IsNullOrEmpty(readCultureTag))
                                    {
                                        break;
                                    }

                                    // We are positioned right after the localizations tag,
                                    // the next line will either be the locale name or a key-value pair on the same line
                                    if (readCultureTag.StartsWith("  ") && !readCultureTag.StartsWith("    "))
                                    {
                                        activeCultureKey = readCultureTag.Trim(new char[] { ':', '"', ' ' });
                                    }
                                    else if (!string.IsNullOrEmpty(activeCultureKey) && readCultureTag.StartsWith("    "))
                                    {
                                        // We've found the locale, time to get all the key-value pairs
                                        if (!allLocalizations.TryGetValue(activeCultureKey, out Dictionary<string, string> singleLocalization))
                                        {
                                            // A locale listed more than once reuses its
                                            // dictionary, so its pairs merge, and a repeated key
                                            // keeps the last value.
                                            singleLocalization = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                                            allLocalizations[activeCultureKey] = singleLocalization;
                                        }

                                        // This is a specified node of name:value found within the localizations node
                                        string[] nameValuePair = readCultureTag.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                        // Splitting on the first colon only keeps any further
                                        // colons in the value. '    l1:' leaves one part after
                                        // RemoveEmptyEntries and is skipped, as is a pair whose
                                        // trimmed key or value is empty. '    l1: "Real Title"'
                                        // gives key l1 and value Real Title.
                                        if (nameValuePair.Length == 2)
                                        {
                                            string key = nameValuePair[0]?.Trim();
                                            string value = nameValuePair[1]?.Trim(new char[] { ' ', '"' });
                                            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                                            {
                                                singleLocalization[key] = value;
                                            }
                                        }
                                    }

                                    if (string.IsNullOrEmpty(readCultureTag))
                                    {
                                        break;
                                    }
                                }
                                while (readCultureTag.StartsWith("  "));
                            }
                            else if (!string.IsNullOrEmpty(cultureTag) && readCultureTag.StartsWith(cultureTag) && string.Equals(localName, cultureAttribute))
                            {
                                // Replace the attribute with the localized string
                                localName = ExtractValue(readCultureTag);
                            }
                            else if (readCultureTag.StartsWith(GameNameIdentifierTag))
                            {
                                // The identifier is stored as given, with surrounding quotes
                                // removed by ExtractValue.
                                gameNameIdentifier = ExtractValue(readCultureTag);
                            }
                        }
                        while (readCultureTag != null);

                        // A section without a resolved name produces no entry, so a section
                        // holding only executables is dropped.
                        if (!string.IsNullOrEmpty(localName))
                        {
                            var parsedData = new UplayConfigurationData
                            {
                                Localizations = allLocalizations,
                            };

                            // Not only does locale based value need to be translated, but the locale selected might not even be present, so fallback to the default locale.
                            if (!allLocalizations.TryGetValue(culture, out Dictionary<string, string> defaultLocalization))
                            {
                                defaultLocalization = new Dictionary<string, string>();
                            }

                            if (!allLocalizations.TryGetValue(LocalizationsDefaultKey, out Dictionary<string, string> defaultFallbackLocalization))
                            {
                                defaultFallbackLocalization = new Dictionary<string, string>();
                            }

                            // The name is looked up in the current culture's table first, then in
                            // the "default" table, and is otherwise kept as is. For example,
                            // localName l1 with only a default table holding l1: Real Title gives
                            // Real Title; keys match ignoring case.
                            if (defaultLocalization != null && defaultLocalization.TryGetValue(localName, out string tempName))
                            {
                                localName = tempName;
                            }
                            else if (defaultFallbackLocalization != null && defaultFallbackLocalization.TryGetValue(localName, out tempName))
                            {
                                localName = tempName;
                            }

                            parsedData.Name = localName;
                            parsedData.ThirdPartyPlatform = thirdPartyPlatform;
                            parsedData.OnlineExecutable = onlineExecutables;
                            parsedData.OfflineExecutable = offlineExecutables;
                            parsedData.GameNameIdentifier = gameNameIdentifier;

                            string gameId = null;
                            // The id comes from the first executable whose DirectoryRegistry
                            // yields a non-empty match, checking offline executables before online
                            // ones; the loop conditions stop at the first hit.
                            if (offlineExecutables != null)
                            {
                                for (int i = 0; i < offlineExecutables.Count && string.IsNullOrEmpty(gameId); ++i)
                                {
                                    gameId = this.ExtractGameId(offlineExecutables[i].DirectoryRegistry);
                                }
                            }

                            if (string.IsNullOrEmpty(gameId) && onlineExecutables != null)
                            {
                                for (int i = 0; i < onlineExecutables.Count && string.IsNullOrEmpty(gameId); ++i)
                                {
                                    gameId = this.ExtractGameId(onlineExecutables[i].DirectoryRegistry);
                                }
                            }

                            parsedData.GameId = gameId;
                            result.Add(parsedData);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a missing or unreadable file, replaces everything
                // parsed so far with an empty list, the same result as a file with no named
                // sections.
                result = new List<UplayConfigurationData>();
            }

            return result;
        }

        private string ExtractGameId(string registry)
        {
            string result = null;
            if (string.IsNullOrEmpty(registry))
            {
                return result;
            }

            // A registry path containing the installs key followed by "720\" yields 720. A path
            // without a backslash after the digits, or null or empty input, yields null.
            Match match = GameIdRegex.Match(registry);
            if (match.Success)
            {
                result = match.Value.TrimEnd(@"\".ToCharArray()).Replace(GameIdPrefix, string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Returns the text after the first colon, trimmed, or null when there is no colon or the
        /// input is empty. "relative: game.exe" gives game.exe; "key: C:\Games" splits into three
        /// parts, so everything after the first colon, C:\Games, is taken.
        /// </summary>
        private string ExtractValue(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return null;
            }

            string result = null;
            char[] colonDelim = { ':' };
            char[] quoteDelim = { '"' };

            string[] parts = data.Split(colonDelim);
            if (parts.Length == 2)
            {
                result = parts[1].Trim();
            }
            else if (parts.Length >= 3)
            {
                // If this was a value such as a URL with the protocol in it, we will have more than 2
                // technically the first split is the key, and the rest is the value, so let's try that one more time...
                int index = data.IndexOf(":");
                result = data.Substring(index + 1, data.Length - index - 1).Trim();
            }

            // When the value contains a quoted section, the text between the first two quotes is
            // returned, so "Real Title" in quotes gives Real Title; a lone quote leaves the value
            // unchanged.
            if (!string.IsNullOrEmpty(result) && result.Contains("\""))
            {
                string[] valParts = result.Split(quoteDelim);
                if (valParts.Length >= 3)
                {
                    result = valParts[1];
                }
            }

            return result;
        }
    }
}
