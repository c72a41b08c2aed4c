/*
 * Reads the internet shortcut at a file path into an InternetShortcut object.
 */
namespace Ixtelin.GameScannerCommon
{
    public interface IInternetShortcutsDeserializer
    {
        InternetShortcut Deserialize(string filepath);
    }
}
