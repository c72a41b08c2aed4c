/*
 * Bundles every collaborator the game list and settings manager needs into one parameter object.
 * The constructor copies each argument into a public, settable property of the same role, with no
 * null checks, so a null argument is stored as-is. Because every property has a setter, any
 * collaborator can be swapped after construction. The empty partial declaration above the bundle
 * only attaches the IGameListAndSettingsManager interface to the GameListAndSettingsManager class.
 */
using log4net;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    #region GameListAndSettingsManager

    public partial class GameListAndSettingsManager : IGameListAndSettingsManager
    {
    }
    #endregion GameListAndSettingsManager

    #region GameListAndSettingsManagerDependencies

    /// <summary>
    /// Holds references only: it neither creates nor disposes any collaborator, so whoever passes
    /// the instances keeps ownership of them.
    /// </summary>
    public class GameListAndSettingsManagerDependencies : IGameListAndSettingsManagerDependencies
    {
        #region CTOR
        /// <summary>
        /// Taking all eighteen collaborators in one constructor lets a container or test build the
        /// whole set at once; each parameter maps to exactly one property.
        /// </summary>
        public GameListAndSettingsManagerDependencies(ISerializers serializers, ILog logger, IGameProcessManager gameProcessManager, IIconExtractorFacade iconExtractorFacade, ISteamDataDeserializers steamDataDeserializers, ISteamCmdProcessor steamCmdProcessor, ISteamHelper steamHelper, IProcessExtractor processExtractor, IManuallyAddedSourceManager manuallyAddedSourceManager, IUwpHelper uwpHelper, IUplayConfigurationDataReader uplayConfigurationDataReader, ISteamKitTwo steamKitTwo, IGameSignatureHelper gameSignatureHelper, IPathWrapper pathWrapper, IBethesdaGamesReader bethesdaGamesReader, IEpicLauncherInstalledGamesReader epicLauncherInstalledGamesReader, IMacAppReader macAppReader, ITwitchGamesDataReader twitchGamesDataReader)
        {
            Serializers = serializers;
            Logger = logger;
            GameProcessManager = gameProcessManager;
            IconExtractorFacade = iconExtractorFacade;
            SteamDataDeserializers = steamDataDeserializers;
            SteamCmdProcessor = steamCmdProcessor;
            SteamHelper = steamHelper;
            ProcessExtractor = processExtractor;
            ManuallyAddedSourceManager = manuallyAddedSourceManager;
            UwpHelper = uwpHelper;
            UplayConfigurationDataReader = uplayConfigurationDataReader;
            SteamKitTwo = steamKitTwo;
            GameSignatureHelper = gameSignatureHelper;
            PathWrapper = pathWrapper;
            BethesdaGamesReader = bethesdaGamesReader;
            EpicLauncherInstalledGamesReader = epicLauncherInstalledGamesReader;
            // The parameter is named macAppReader but is stored in MacAppGamesReader, so code must
            // read it through that property name.
            MacAppGamesReader = macAppReader;
            TwitchGamesDataReader = twitchGamesDataReader;
        }
        #endregion CTOR

        #region PROPERTIES
        /// <summary>
        /// These are plain auto-properties with public setters, so a test can replace a single
        /// reader after construction without rebuilding the object.
        /// </summary>
        public IBethesdaGamesReader BethesdaGamesReader { get; set; }
        public IEpicLauncherInstalledGamesReader EpicLauncherInstalledGamesReader { get; set; }
        public IGameProcessManager GameProcessManager { get; set; }
        public IGameSignatureHelper GameSignatureHelper { get; set; }
        public IIconExtractorFacade IconExtractorFacade { get; set; }
        public ILog Logger { get; set; }
        public IManuallyAddedSourceManager ManuallyAddedSourceManager { get; set; }
        public IPathWrapper PathWrapper { get; set; }
        public IProcessExtractor ProcessExtractor { get; set; }
        public ISerializers Serializers { get; set; }
        public ISteamCmdProcessor SteamCmdProcessor { get; set; }
        public ISteamDataDeserializers SteamDataDeserializers { get; set; }
        public ISteamHelper SteamHelper { get; set; }
        public ISteamKitTwo SteamKitTwo { get; set; }
        public ITwitchGamesDataReader TwitchGamesDataReader { get; set; }
        public IUplayConfigurationDataReader UplayConfigurationDataReader { get; set; }
        public IUwpHelper UwpHelper { get; set; }
        public IMacAppReader MacAppGamesReader { get; set; }
        #endregion PROPERTIES
    }
    #endregion GameListAndSettingsManagerDependencies
}
