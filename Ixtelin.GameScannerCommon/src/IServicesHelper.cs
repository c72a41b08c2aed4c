using System.ServiceProcess;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Provides functionality to create/manage services without accessing individual machines
    /// </summary>
    public interface IServicesHelper
    {
        /// <summary>
        /// Returns the current state of the named service.
        /// </summary>
        ServiceControllerStatus GetServiceStatus(string serviceName);

        /// <summary>
        /// Check if specific service is installed on machine.
        /// </summary>
        bool IsServiceInstalled(string serviceName);

        /// <summary>
        /// Pauses service.
        /// By default, the method will wait for the service to reach Paused state till the timeout expires.
        /// </summary>
        bool PauseService(string serviceName);

        /// <summary>
        /// Pauses a service.
        /// </summary>
        bool PauseService(string serviceName, int timeoutMilliSec);

        /// <summary>
        /// Restarts service.
        /// By default, the method will wait for the service to reach Running state till the timeout expires.
        /// </summary>
        bool RestartService(string serviceName);

        /// <summary>
        /// Restarts service.
        /// </summary>
        bool RestartService(string serviceName, int timeoutMilliSec);

        /// <summary>
        /// Starts service.
        /// By default, the method will wait for the service to reach Running state till the timeout expires.
        /// </summary>
        bool StartService(string serviceName);

        /// <summary>
        /// Starts service.
        /// </summary>
        bool StartService(string serviceName, int timeoutMilliSec);

        /// <summary>
        /// Stops service.
        /// By default, the method will wait for the service to reach Stopped state till the timeout expires.
        /// </summary>
        bool StopService(string serviceName);

        /// <summary>
        /// Stops service.
        /// </summary>
        bool StopService(string serviceName, int timeoutMilliSec);
    }
}
