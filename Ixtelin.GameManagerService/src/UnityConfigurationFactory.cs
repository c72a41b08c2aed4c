/*
 * Fills a Unity container for the service. It reads settings from appsettings.json in the
 * assembly's resource folder and then from environment variables. It registers the logger, the
 * settings file path and two endpoint strings as instances, and maps each interface to one
 * implementation as a singleton. It then resolves the broadcaster. Unity builds the broadcaster's
 * constructor arguments, and theirs in turn, from these registrations at that final Resolve, so
 * every registration must come before it.
 */
using Ixtelin.GameManagerServiceLib;
using Ixtelin.GameScannerCommon;
using log4net;
using Microsoft.Extensions.Configuration;
using Unity;
using Unity.Injection;

namespace Ixtelin.GameManagerService;

/// <summary>
/// Wires the service's parts into the container the host resolves hubs from. Every part is a
/// singleton: hubs are made per call, while the lists, scanner, monitor and broadcaster keep
/// state and events.
/// </summary>
internal static class UnityConfigurationFactory
{
    /// <summary>
    /// The MinimalNetWmiOS setting: the lowest OS build that uses the WMI process monitor. This
    /// macOS build always uses the native monitor.
    /// </summary>
    public static int MinimalNetWmiOSSection { get; set; }

    /// <summary>
    /// Kept for the life of the process: creating it starts the lists, process tracking, the
    /// remote API and the MGL poller, and its finalizer stops them.
    /// </summary>
    private static GameManagerServiceBroadcaster broadcaster;

    public static void SetupContainer(IUnityContainer container)
    {
        // The JSON file is required, so Build throws when it is missing, before anything is
        // registered. Environment variables are added after the file, so a ServiceEndPoint
        // variable replaces the ServiceEndPoint value from the file.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(ServiceUtil.GetExecutingAssemblyResources(), "appsettings.json"), optional: false)
            .AddEnvironmentVariables()
            .Build();

        // There is one logger instance for the whole container: every constructor that takes ILog
        // receives this same object, including SteamKitTwo's explicit ResolvedParameter below.
        container.RegisterInstance<ILog>(LogManager.GetLogger(ServiceConstant.gms3LoggerName, GameManagerServiceLib.Resources.LoggerName));
        // A named string registration is found only when it is asked for by that name. This path
        // points at the settings file in the install folder, not the resources folder that holds
        // appsettings.json.
        container.RegisterInstance("ServiceSettingsFilePath", Path.Combine(JsonHelper.getGmsInstallPath(), GameManagerServiceLib.Resources.SettingsFileName));
        // The endpoint strings are read once, here, so later changes to the file or the
        // environment are not seen. A key missing from both sources gives null from the indexer.
        container.RegisterInstance("ServiceEndPoint", configuration["ServiceEndPoint"]);
        container.RegisterInstance("EgmtEndPoint", configuration["EgmtEndPoint"]);

        // RegisterSingleton keeps one instance per container, created at its first resolve, so
        // every consumer of an interface shares that object and its state.
        container.RegisterSingleton<IPathWrapper, PathWrapper>();
        container.RegisterSingleton<IRegistryInspector, RegistryInspector>();
        container.RegisterSingleton<IRegistryWrapper, RegistryWrapper>();
        container.RegisterSingleton<IJsonSerializer, NewtonsoftJsonSerializer>();
        container.RegisterSingleton<IXmlSerializer, XmlSerializer>();
        container.RegisterSingleton<ICryptoXmlSerializer, CryptoXmlSerializer>();
        container.RegisterSingleton<ISerializers, Serializers>();
        container.RegisterSingleton<IHasher, Md5Hasher>();
        container.RegisterSingleton<IClientRequestFactory, ClientRequestFactory>();
        container.RegisterSingleton<IGameSignatureHelper, GameSignatureHelper>();
        container.RegisterSingleton<IInternetShortcutsDeserializer, InternetShortcutsDeserializer>();
        container.RegisterSingleton<ISteamDataToJsonConvertSerializer, SteamDataToJsonConvertSerializer>();
        container.RegisterSingleton<ISteamShortcutsDeserializer, SteamShortcutsDeserializer>();
        container.RegisterSingleton<ISteamCmdDataToKeyValueConverter, SteamCmdDataToKeyValueConverter>();
        container.RegisterSingleton<ISteamDataDeserializers, SteamDataDeserializers>();

        container.RegisterSingleton<IProcessExtractor, NativeProcessExtractor>();
        container.RegisterSingleton<IProcessMonitor, NativeProcessMonitor>();
        container.RegisterSingleton<IGameProcessManager, ManagedGameProcessManager>();
        container.RegisterSingleton<IIconExtractorFacade, IconExtractorFacade>();
        container.RegisterSingleton<ISteamCmdProcessor, SteamCmdProcessor>();
        container.RegisterSingleton<ISteamHelper, SteamHelper>();
        // SteamKitTwo is built through an explicit constructor that takes the container's ILog and
        // the literal false. Unity uses the constructor that matches those two arguments rather
        // than choosing one itself.
        container.RegisterSingleton<ISteamKitTwo, SteamKitTwo>(new InjectionConstructor(new ResolvedParameter<ILog>(), false));
        container.RegisterSingleton<IManuallyAddedSourceManager, ManuallyAddedSourceManager>();
        container.RegisterSingleton<IUwpHelper, UwpHelperUnsupported>();
        container.RegisterSingleton<IUplayConfigurationParser, UplayConfigurationParser>();
        container.RegisterSingleton<IUplayConfigurationDataReader, UplayConfigurationDataReader>();
        container.RegisterSingleton<IBethesdaGamesReader, BethesdaGamesReader>();
        container.RegisterSingleton<IEpicLauncherInstalledGamesReader, EpicLauncherInstalledGamesReader>();
        container.RegisterSingleton<IMacAppReader, MacAppGamesReader>();
        container.RegisterSingleton<ITwitchGamesDataReader, TwitchGamesDataReader>();
        container.RegisterSingleton<IItchIoGamesDataReader, ItchIoGamesDataReader>();
        container.RegisterSingleton<IBattleNetAgentLogParser, BattleNetAgentLogParser>();

        // The list and settings manager is a singleton, so the scanner side and EgidProxyApi share
        // one instance of the game lists; EgidProxyApi reaches it through its dependencies'
        // GameListAndSettingsManager.
        container.RegisterSingleton<IGameListAndSettingsManagerDependencies, GameListAndSettingsManagerDependencies>();
        container.RegisterSingleton<IGameListAndSettingsManager, GameListAndSettingsManager>();
        container.RegisterSingleton<IGameScannerStrategyDependencies, GameScannerStrategyDependencies>();
        container.RegisterSingleton<ISpecialGuidMappingsFactory, SpecialGuidMappingsFactory>();
        container.RegisterSingleton<IGameScannerStateFactory, GameScannerStateFactory>();
        container.RegisterSingleton<IGameScannerController, GameScannerController>();
        container.RegisterSingleton<IGameScanner, GameScanner>();
        container.RegisterSingleton<IEgidProxyApiDependencies, EgidProxyApiDependencies>();
        container.RegisterSingleton<IEgidProxyApi, EgidProxyApi>();
        container.RegisterSingleton<IMglPoller, MglPoller>();
        container.RegisterSingleton<IServiceSettingsManager, ServiceSettingsManager>();
        container.RegisterSingleton<IGameManagerServiceClientInstanceFactory, GameManagerServiceClientInstanceFactory>();
        container.RegisterSingleton<IGameManagerServiceDependencies, GameManagerServiceDependencies>();

        // The concrete class is not registered, so Unity constructs it from the mappings above. A
        // missing mapping fails here, during setup, rather than at the first call.
        broadcaster = container.Resolve<GameManagerServiceBroadcaster>();
    }
}
