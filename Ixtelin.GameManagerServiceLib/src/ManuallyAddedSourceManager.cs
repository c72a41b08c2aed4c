/*
 * Re-evaluates the source of a game signature that is still UNKNOWN or DIRECT by trying every
 * concrete IManuallyAddedSource implementation. UpdateGameSource scans all assemblies loaded in
 * the current AppDomain for such types and resolves each one through the Unity container. It then
 * calls VerifyGameSource on them in discovery order. The first source that returns a value
 * different from the signature's original source is written to SourceEx and ends the search.
 * Failures to load an assembly's types or to resolve a strategy are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Ixtelin.GameScannerCommon;
using Unity;

namespace Ixtelin.GameManagerServiceLib
{
    public class ManuallyAddedSourceManager : IManuallyAddedSourceManager
    {
        #region Fields

        private readonly ILog logger;
        private readonly IUnityContainer unityContainer;

        #endregion

        #region Constructor
        public ManuallyAddedSourceManager(ILog logger, IUnityContainer unityContainer)
        {
            this.logger = logger;
            this.unityContainer = unityContainer;
        }
        #endregion

        #region Public Methods
        public void UpdateGameSource(GameSignature gameSignature)
        {
            // Signatures already attributed to a launcher are never re-checked.
            if (gameSignature.SourceEx != GameSignature.GameSourceEx.UNKNOWN
             && gameSignature.SourceEx != GameSignature.GameSourceEx.DIRECT)
                return;

            var strategyInterface = typeof(IManuallyAddedSource);
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            var foundTypes = new List<Type>();
            foreach (var assembly in assemblies)
            {
                try
                {

                    // GetTypes can throw, for example ReflectionTypeLoadException when some types
                    // fail to load. In that case the whole assembly is skipped after logging.
                    var typesInAssembly = assembly.GetTypes();

                    var selectedTypes = typesInAssembly.Where(
                        t => strategyInterface.IsAssignableFrom(t)
                            && !t.IsAbstract
                            && !t.IsInterface).ToList();

                    foundTypes.AddRange(selectedTypes);
                }
                catch (Exception)
                {
                    logger.Error($"Error finding type from Assembly {assembly.GetName()}");
                }
            }

            var selectedSources = new List<IManuallyAddedSource>();

            foreach (var foundType in foundTypes)
            {
                try
                {
                    // Unity constructs each strategy and injects its constructor dependencies,
                    // such as the readers and logger. A type that cannot be resolved is logged and
                    // left out.
                    var strategyObj = unityContainer.Resolve(foundType) as IManuallyAddedSource;
                    if (strategyObj != null)
                    {
                        selectedSources.Add(strategyObj);
                    }
                    else
                    {
                        logger.Debug($"Type {foundType} failed to instantiate");
                    }
                }
                catch (Exception e)
                {
                    logger.Error($"Type {foundType} failed to instantiate: {e.Message}");
                }
            }

            // Captured once, so every strategy is compared with this original value. Earlier
            // strategies may already have changed other fields, such as DisplayName or GameGUID,
            // without changing the source.
            var currentSource = gameSignature.SourceEx;

            foreach (var selectedSource in selectedSources)
            {
                var newSource = selectedSource.VerifyGameSource(gameSignature);

                if (newSource == currentSource)
                    continue;

                gameSignature.SourceEx = newSource;
                break;
            }
        }

        #endregion
    }
}
