/*
 * Turns Steam command data from a file or from text into a SteamKit2 KeyValue tree.
 */
using SteamKit2;

namespace Ixtelin.GameScannerCommon
{
    public interface ISteamCmdDataToKeyValueConverter
    {
        KeyValue ConvertFile(string file);

        KeyValue ConvertText(string text);
    }
}
