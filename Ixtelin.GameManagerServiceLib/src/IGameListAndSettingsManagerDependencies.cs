/*
 * Bundles the collaborators the game list and settings manager needs: readers for several
 * launchers, Steam helpers, a process manager, icon extraction, path handling, serializers and a
 * logger. Every property has a setter, so an implementation can be given its collaborators one at
 * a time after it is created, rather than all through a constructor.
 */
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameListAndSettingsManagerDependencies
    {
        IBethesdaGamesReader BethesdaGamesReader { get; set; }
        IEpicLauncherInstalledGamesReader EpicLauncherInstalledGamesReader { get; set; }
        IGameProcessManager GameProcessManager { get; set; }
        IGameSignatureHelper GameSignatureHelper { get; set; }
        IIconExtractorFacade IconExtractorFacade { get; set; }
        log4net.ILog Logger { get; set; }
        IManuallyAddedSourceManager ManuallyAddedSourceManager { get; set; }
        IPathWrapper PathWrapper { get; set; }
        IProcessExtractor ProcessExtractor { get; set; }
        ISerializers Serializers { get; set; }
        ISteamCmdProcessor SteamCmdProcessor { get; set; }
        ISteamDataDeserializers SteamDataDeserializers { get; set; }
        ISteamHelper SteamHelper { get; set; }
        ISteamKitTwo SteamKitTwo { get; set; }
        ITwitchGamesDataReader TwitchGamesDataReader { get; set; }
        IUplayConfigurationDataReader UplayConfigurationDataReader { get; set; }
        IUwpHelper UwpHelper { get; set; }
        IMacAppReader MacAppGamesReader { get; set; }
    }
}
