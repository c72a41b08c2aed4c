/*
 * Gives scanner strategies read-only access to their collaborators. The set overlaps the list
 * manager's bundle but adds a Battle.net agent log parser, an itch.io reader and two registry
 * helpers. The logger is exposed as Log, and the SteamKit reader as SteamKit2Processor, rather
 * than the Logger and SteamKitTwo names used in the other bundle.
 */
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameScannerStrategyDependencies
    {
        IBattleNetAgentLogParser BattleNetAgentLogParser { get; }
        IBethesdaGamesReader BethesdaGamesReader { get; }
        IEpicLauncherInstalledGamesReader EpicLauncherInstalledGamesReader { get; }
        IGameProcessManager GameProcessManager { get; }
        IGameSignatureHelper GameSignatureHelper { get; }
        IIconExtractorFacade IconExtractorFacade { get; }
        IItchIoGamesDataReader ItchIoGamesDataReader { get; }
        log4net.ILog Log { get; }
        IPathWrapper PathWrapper { get; }
        IRegistryInspector RegistryInspector { get; }
        IRegistryWrapper RegistryWrapper { get; }
        ISerializers Serializers { get; }
        ISteamCmdProcessor SteamCmdProcessor { get; }
        ISteamDataDeserializers SteamDataDeserializers { get; }
        ISteamHelper SteamHelper { get; }
        ISteamKitTwo SteamKit2Processor { get; }
        ITwitchGamesDataReader TwitchGamesDataReader { get; }
        IUplayConfigurationDataReader UplayConfigurationDataReader { get; }
        IMacAppReader MacAppGamesReader { get; }
    }
}
