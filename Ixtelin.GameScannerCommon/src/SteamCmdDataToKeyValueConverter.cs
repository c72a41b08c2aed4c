/*
 * Turns Steam command-line tool text, from a file or a string, into a SteamKit2 KeyValue tree. Any
 * read failure, a missing file or empty text yields null instead of an exception. Single
 * backslashes are doubled before parsing.
 */
using System;
using System.IO;
using SteamKit2;

namespace Ixtelin.GameScannerCommon
{
    public class SteamCmdDataToKeyValueConverter : ISteamCmdDataToKeyValueConverter
    {
        public KeyValue ConvertFile(string file)
        {
            string data;
            try
            {
                using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (TextReader reader = new StreamReader(stream))
                {
                    data = reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Falls through to ConvertText, which returns null for null text.
                data = null;
            }
            return ConvertText(data);
        }

        public KeyValue ConvertText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            // check if the double slash has already been taken care of.
            if (text.Contains("\\") && !text.Contains("\\\\")) {
                text = text.Replace("\\", "\\\\");
            }
            var keyValue = KeyValue.LoadFromString(text);
            return keyValue;
        } 
    }
}
