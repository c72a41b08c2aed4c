/*
 * Rewrites Steam's quoted, tab-separated key and value text, line by line, into JSON-like lines.
 * Keys are lowercased, each pair becomes "key": "value", and a comma is added after the previous
 * line unless that line opens a brace. Each line is held in prevLine until the next one shows
 * whether it needs a trailing comma.
 */
using System;
using System.IO;
using System.Text;

namespace Ixtelin.GameScannerCommon
{
    public class SteamDataToJsonConvertSerializer : ISteamDataToJsonConvertSerializer
    {
        public string Convert(string input)
        {
            var output = new StringBuilder();
            // Lines without a matching brace pair are also split on braces, so a bare { or } line
            // gives no tokens. Lines holding both keep braces inside their tokens.
            var charArrayShort = new char[] { '"', '\t', '{', '}' };
            var charArray = new char[] { '"', '\t' };
            using (TextReader reader = new StringReader(input))
            {
                // The first line is read here and never emitted; the loop works from the second
                // line on.
                var line = reader.ReadLine();
                string prevLine = null;
                do
                {
                    line = reader.ReadLine();
                    // A continue in a do-while still tests the condition, so the first empty line,
                    // or the end of input, ends the conversion.
                    if (string.IsNullOrEmpty(line)) continue;
                    var found = CountCharMatching(line, '"');
                    // An odd quote count means a quoted value runs over several lines. Lines are
                    // joined until the count is even or a blank line is reached.
                    while (found%2 != 0)
                    {
                        var nextLine = reader.ReadLine();
                        if (string.IsNullOrEmpty(nextLine)) break;
                        found += CountCharMatching(nextLine, '"');
                        line += nextLine;
                    }
                    // An empty value "" becomes " " so it still yields a token. For example,
                    // "name"\t\t"" splits into name and a single space.
                    line = line.Replace("\"\"", "\" \"");
                    line = line.Replace("\"{\"", "\" \"");
                    line = line.Replace("\"}\"", "\" \"");

                    // check if the double slash has already been taken care of.
                    if (line.Contains("\\") && !line.Contains("\\\\")) {
                        line = line.Replace("\\", "\\\\");
                    }

                    string[] split;
                    if (line.Contains("{") && line.Contains("}"))
                    {
                        split = line.Split(charArray, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        split = line.Split(charArrayShort, StringSplitOptions.RemoveEmptyEntries);
                    }
                    switch (split.Length)
                    {
                        // Brace lines land here. For example, after \t} is held, a following key
                        // line flushes it as \t}, with a trailing comma.
                        case 0:
                            if (!string.IsNullOrEmpty(prevLine))
                            {
                                output.AppendLine(prevLine);
                            }
                            prevLine = line;
                            break;
                        // A key with no value on this line becomes "key": and the next line,
                        // usually an opening brace, supplies its value.
                        case 1:

                            if (!string.IsNullOrEmpty(prevLine))
                            {
                                if (prevLine.Trim().StartsWith("{"))
                                {
                                    output.AppendLine(prevLine);
                                }
                                else
                                {
                                    output.AppendLine(prevLine + ",");
                                }
                            }
                            prevLine = string.Format("\"{0}\": ", split[0].ToLower());
                            break;
                        case 2:
                            if (!string.IsNullOrEmpty(prevLine))
                            {
                                if (prevLine.Trim().StartsWith("{"))
                                {
                                    output.AppendLine(prevLine);
                                }
                                else
                                {
                                    output.AppendLine(prevLine + ",");
                                }
                            }
                            // For example, "Name"\t\t"Foo" becomes "name": "Foo". Lines with three
                            // or more tokens match no case and are dropped.
                            prevLine = string.Format("\"{0}\": \"{1}\"", split[0].ToLower(), split[1]);
                            break;
                }
                } while (!string.IsNullOrEmpty(line));
                // The last held line is flushed without a comma.
                if (!string.IsNullOrEmpty(prevLine))
                {
                    output.AppendLine(prevLine);
                }
            }
            return output.ToString();
        }

        private int CountCharMatching(string str, char charToMatch)
        {
            var count = 0;
            for (var x = 0; x < str.Length; x++)
            {
                var letter = str[x];
                if (letter == charToMatch)
                {
                    count++;
                }
            }
            return count;
        } 
    }
}
