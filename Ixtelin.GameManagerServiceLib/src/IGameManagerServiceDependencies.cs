/*
 * Gives the game manager service read-only access to its collaborators: list and settings manager,
 * process manager and monitor, scanner, MGL poller, settings manager, serializers, logger, and the
 * settings file path. These properties have getters only, unlike the list manager's dependency
 * bundle.
 */
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public interface IGameManagerServiceDependencies
    {
        IGameManagerServiceClientInstanceFactory ClientInstanceFactory { get; }
        IEgidProxyApi EgidProxyApi { get; }
        IGameListAndSettingsManager GameListAndSettingsManager { get; }
        IGameProcessManager GameProcessManager { get; }
        IGameScanner GameScannerManager { get; }
        log4net.ILog Logger { get; }
        IMglPoller MglPoller { get; }
        IProcessMonitor ProcessMonitor { get; }
        ISerializers Serializers { get; }
        IServiceSettingsManager ServiceSettingsManager { get; }
        string ServicesSettingsFilePath { get; }
    }
}
