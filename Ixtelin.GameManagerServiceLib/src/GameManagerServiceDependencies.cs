/*
 * Gathers the service's collaborators into one object whose properties are set privately, and
 * keeps ProcessMonitor current. It subscribes to the monitor's change event. When that event
 * fires, it moves its subscription to the new monitor carried in the event arguments and exposes
 * that one instead. The other properties keep the values given at construction.
 * ServicesSettingsFilePath is filled by Unity property injection.
 */
using log4net;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;
using Unity;

namespace Ixtelin.GameManagerServiceLib
{
    public class GameManagerServiceDependencies : IGameManagerServiceDependencies
    {
        public GameManagerServiceDependencies(IGameManagerServiceClientInstanceFactory clientInstanceFactory,
            IEgidProxyApi egidProxyApi,
            IGameListAndSettingsManager gameListAndSettingsManager,
            IGameProcessManager gameProcessManager,
            IGameScanner gameScannerManager,
            ILog logger,
            IMglPoller mglPoller,
            ISerializers serializers,
            IProcessMonitor processMonitor,
            IServiceSettingsManager serviceSettingsManager)
        {
            ClientInstanceFactory = clientInstanceFactory;
            EgidProxyApi = egidProxyApi;
            GameListAndSettingsManager = gameListAndSettingsManager;
            GameProcessManager = gameProcessManager;
            GameScannerManager = gameScannerManager;
            Logger = logger;
            MglPoller = mglPoller;
            Serializers = serializers;
            ProcessMonitor = processMonitor;
            ServiceSettingsManager = serviceSettingsManager;

            // Runs after ProcessMonitor is assigned, so a null processMonitor argument throws here
            // at construction.
            ProcessMonitor.ProcessMonitorChangedEvent += ProcessMonitorOnProcessMonitorChangedEvent;
        }

        public IGameManagerServiceClientInstanceFactory ClientInstanceFactory { get; private set; }
        public IEgidProxyApi EgidProxyApi { get; private set; }
        public IGameListAndSettingsManager GameListAndSettingsManager { get; private set; }
        public IGameProcessManager GameProcessManager { get; private set; }
        public IGameScanner GameScannerManager { get; private set; }
        public ILog Logger { get; private set; }
        public IMglPoller MglPoller { get; private set; }
        public IProcessMonitor ProcessMonitor { get; private set; }
        public ISerializers Serializers { get; private set; }
        public IServiceSettingsManager ServiceSettingsManager { get; private set; }

        /// <summary>
        /// Unity sets this after construction from the registration named ServiceSettingsFilePath;
        /// the key and the property name differ.
        /// </summary>
        [Dependency("ServiceSettingsFilePath")]
        public string ServicesSettingsFilePath { get; set; }

        private void ProcessMonitorOnProcessMonitorChangedEvent(object sender, ProcessMonitorChangedEventArgs args)
        {
            // Unsubscribe from the old monitor before replacing the reference, or the old one
            // could still call this handler. Then subscribe to the new one so a later swap is
            // followed too.
            ProcessMonitor.ProcessMonitorChangedEvent -= ProcessMonitorOnProcessMonitorChangedEvent;
            ProcessMonitor = args.NewProcessMonitor;
            ProcessMonitor.ProcessMonitorChangedEvent += ProcessMonitorOnProcessMonitorChangedEvent;
        }
    }
}
