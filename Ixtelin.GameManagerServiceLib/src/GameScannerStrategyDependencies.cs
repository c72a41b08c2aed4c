/*
 * Gathers the collaborators that game-scanner strategies use into one object that implements
 * IGameScannerStrategyDependencies. The constructor takes each service once and stores it in a
 * get-only property. A strategy then reaches registry, path, launcher-reader, serializer and
 * logging services through this single value, as the Epic strategy does when it reads
 * EpicLauncherInstalledGamesReader and Serializers from its Dependencies member.
 */
using Ixtelin.GameScannerCommon;
using log4net;

namespace Ixtelin.GameManagerServiceLib
{
    public class GameScannerStrategyDependencies : IGameScannerStrategyDependencies
    {
        /// <summary>
        /// Stores each argument as given, with no null checks, so a null service only shows up when
        /// a strategy first uses that property.
        /// </summary>
        public GameScannerStrategyDependencies(IIconExtractorFacade iconExtractorFacade,
            ILog log,
            ISerializers serializers,
            ISteamCmdProcessor steamCmdProcessor,
            ISteamKitTwo steamKit2Processor,
            ISteamDataDeserializers steamDataDeserializers,
            ISteamHelper steamHelper,
            IBattleNetAgentLogParser battleNetAgentLogParser,
            IRegistryInspector registryInspector,
            IUplayConfigurationDataReader uplayConfigurationDataReader,
            IPathWrapper pathWrapper,
            IGameSignatureHelper gameSignatureHelper,
            IRegistryWrapper registryWrapper,
            IGameProcessManager gameProcessManager,
            IEpicLauncherInstalledGamesReader epicLauncherInstalledGamesReader,
            IMacAppReader macAppReader,
            ITwitchGamesDataReader twitchGamesDataReader,
            IItchIoGamesDataReader itchIoGamesDataReader,
            IBethesdaGamesReader bethesdaGamesReader
        )
        {
            UplayConfigurationDataReader = uplayConfigurationDataReader;
            PathWrapper = pathWrapper;
            GameSignatureHelper = gameSignatureHelper;
            RegistryWrapper = registryWrapper;
            GameProcessManager = gameProcessManager;
            EpicLauncherInstalledGamesReader = epicLauncherInstalledGamesReader;
            // The macAppReader argument is exposed under a different property name,
            // MacAppGamesReader.
            MacAppGamesReader = macAppReader;
            TwitchGamesDataReader = twitchGamesDataReader;
            ItchIoGamesDataReader = itchIoGamesDataReader;
            BethesdaGamesReader = bethesdaGamesReader;
            SteamHelper = steamHelper;
            BattleNetAgentLogParser = battleNetAgentLogParser;
            SteamKit2Processor = steamKit2Processor;
            IconExtractorFacade = iconExtractorFacade;
            Log = log;
            Serializers = serializers;
            SteamCmdProcessor = steamCmdProcessor;
            SteamDataDeserializers = steamDataDeserializers;
            RegistryInspector = registryInspector;
        }
        /// <summary>
        /// Every property is get-only and is assigned only in the constructor, so the set of
        /// services is fixed for the object's lifetime.
        /// </summary>
        public IBattleNetAgentLogParser BattleNetAgentLogParser { get; }
        public IBethesdaGamesReader BethesdaGamesReader { get; }
        public IEpicLauncherInstalledGamesReader EpicLauncherInstalledGamesReader { get; }
        public IGameProcessManager GameProcessManager { get; }
        public IGameSignatureHelper GameSignatureHelper { get; }
        public IIconExtractorFacade IconExtractorFacade { get; }
        public IItchIoGamesDataReader ItchIoGamesDataReader { get; }
        public ILog Log { get; }
        public IPathWrapper PathWrapper { get; }
        public IRegistryInspector RegistryInspector { get; }
        public IRegistryWrapper RegistryWrapper { get; }
        public ISerializers Serializers { get; }
        public ISteamCmdProcessor SteamCmdProcessor { get; }
        public ISteamDataDeserializers SteamDataDeserializers { get; }
        public ISteamHelper SteamHelper { get; }
        public ISteamKitTwo SteamKit2Processor { get; }
        public ITwitchGamesDataReader TwitchGamesDataReader { get; }
        public IUplayConfigurationDataReader UplayConfigurationDataReader { get; }
        public IMacAppReader MacAppGamesReader { get; }
    }
}
