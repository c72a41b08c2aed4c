/*
 * Groups four Steam-related readers as read-only properties: internet shortcuts, command data to
 * KeyValue, data to JSON, and Steam shortcuts.
 */
namespace Ixtelin.GameScannerCommon
{
    public interface ISteamDataDeserializers
    {
        IInternetShortcutsDeserializer InternetShortcutsDeserializer { get; }

        ISteamCmdDataToKeyValueConverter SteamCmdDataToKeyValueConverter { get; }

        ISteamDataToJsonConvertSerializer SteamDataToJsonConvertSerializer { get; }

        ISteamShortcutsDeserializer SteamShortcutsDeserializer { get; }
    }
}
