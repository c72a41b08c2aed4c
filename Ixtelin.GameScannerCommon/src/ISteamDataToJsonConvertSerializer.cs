/*
 * Maps one Steam data input string to its converted string form in a single call.
 */
namespace Ixtelin.GameScannerCommon
{
    public interface ISteamDataToJsonConvertSerializer
    {
        string Convert(string input);
    }
}
