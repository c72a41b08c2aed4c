/*
 * Groups the four Steam-related readers: internet shortcuts, Steam-text-to-JSON conversion, binary
 * Steam shortcuts and KeyValue conversion. They are passed in once through the constructor and
 * exposed through properties with private setters, so callers can get at all of them through one
 * ISteamDataDeserializers dependency.
 */
namespace Ixtelin.GameScannerCommon
{
    public class SteamDataDeserializers : ISteamDataDeserializers
    {
        public SteamDataDeserializers(
            IInternetShortcutsDeserializer internetShortcutsDeserializer, 
            ISteamDataToJsonConvertSerializer steamDataToJsonConvertSerializer,
            ISteamShortcutsDeserializer steamShortcutsDeserializer,
            ISteamCmdDataToKeyValueConverter steamCmdDataToKeyValueConverter
            )
        {
            InternetShortcutsDeserializer = internetShortcutsDeserializer;
            SteamDataToJsonConvertSerializer = steamDataToJsonConvertSerializer;
            SteamShortcutsDeserializer = steamShortcutsDeserializer;
            SteamCmdDataToKeyValueConverter = steamCmdDataToKeyValueConverter;
        }

        public ISteamCmdDataToKeyValueConverter SteamCmdDataToKeyValueConverter { get; private set; }

        public IInternetShortcutsDeserializer InternetShortcutsDeserializer { get; private set; }

        public ISteamDataToJsonConvertSerializer SteamDataToJsonConvertSerializer { get; private set; }

        public ISteamShortcutsDeserializer SteamShortcutsDeserializer { get; private set; }
    }
}
