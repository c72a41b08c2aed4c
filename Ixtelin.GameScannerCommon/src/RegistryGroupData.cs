/*
 * Holds one registry key and its string pairs in a dictionary that ignores case under the current
 * culture, so "Path" and "PATH" are one entry.
 */
using System.Collections.Generic;
using System;

namespace Ixtelin.GameScannerCommon
{
    public class RegistryGroupData
    {
        public RegistryGroupData(string registryKey)
        {
            RegistryKey = registryKey;
            RegistryData = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        }

        public Dictionary<string, string> RegistryData { get; set; }
        public string RegistryKey { get; set; }
    }
}
