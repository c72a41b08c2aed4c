/*
 * Reads the file at a path into a list of SteamShortcut entries.
 */
using System.Collections.Generic;

namespace Ixtelin.GameScannerCommon
{
    public interface ISteamShortcutsDeserializer
    {
        List<SteamShortcut> Deserialize(string filepath);
    }
}
