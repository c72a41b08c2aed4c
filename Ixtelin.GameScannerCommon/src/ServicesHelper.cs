using log4net;
using System.ServiceProcess;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="ServicesHelper" />
    /// </summary>
    public class ServicesHelper : IServicesHelper
    {
        /// <summary>
        /// Defines the error limit count..
        /// </summary>
        private const int ErrorLoggingLimit = 5;
        /// <summary>
        /// Defines the default time out.
        /// </summary>
        private const int DefaultTimeOut = 5000;
        /// <summary>
        /// Defines the logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// One counter shared by every method and service name; any success resets it, so after a
        /// success the next five failures are logged again and later ones are silent.
        /// </summary>
        private int errorCount;


        /// <summary>
        /// Initializes a new instance of the <see cref="ServicesHelper"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public ServicesHelper(ILog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Gets the service status on a specific service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>Returns the service status.</returns>
        public ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Any failure, including a missing service, is reported as Stopped, so callers cannot
            // tell stopped from not installed here.
            var serviceStatus = ServiceControllerStatus.Stopped;
            try
            {
                var sc = new ServiceController(serviceName);
                serviceStatus = sc.Status;
                if (serviceStatus == ServiceControllerStatus.Running)
                {
                    this.errorCount = 0;
                }
            }
            catch (System.Exception ex)
            {
                serviceStatus = ServiceControllerStatus.Stopped;
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Error getting service status {0}: {1}", serviceName, ex.Message);
                }
            }

            return serviceStatus;
        }

        /// <summary>
        /// Determines whether a service is installed.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>True if installed.</returns>
        public bool IsServiceInstalled(string serviceName)
        {
            bool isInstalled;
            try
            {
                var sc = new ServiceController(serviceName);
                // Reading Status makes the controller contact the service manager, which throws
                // when the service is absent; constructing the controller alone does not.
                _ = sc.Status;
                isInstalled = true;
            }
            catch (System.Exception ex)
            {
                isInstalled = false;
                // Failures here share the same counter, and this method never resets it.
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Service is not installed {0}: {1}", serviceName, ex.Message);
                }
            }

            return isInstalled;
        }

        /// <summary>
        /// Pauses a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>True on successfully pausing.</returns>
        public bool PauseService(string serviceName)
        {
            return this.PauseService(serviceName, DefaultTimeOut);
        }

        /// <summary>
        /// Pauses a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="timeoutMilliSec">The timeout milli sec.</param>
        /// <returns>True on successfully pausing.</returns>
        public bool PauseService(string serviceName, int timeoutMilliSec)
        {
            var isPaused = false;
            var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliSec);

            try
            {
                var sc = new ServiceController(serviceName);
                // Services that cannot pause are not asked to; the result then just reflects their
                // current state.
                if (sc.CanPauseAndContinue)
                {
                    sc.Pause();
                    // WaitForStatus throws on timeout, so a slow pause ends in the catch and
                    // returns false.
                    sc.WaitForStatus(ServiceControllerStatus.Paused, timeout);
                }

                isPaused = sc.Status == ServiceControllerStatus.Paused;
                if (isPaused)
                {
                    this.errorCount = 0;
                }
            }
            catch (System.Exception ex)
            {
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Error pausing service {0}: {1}", serviceName, ex.Message);
                }
            }

            return isPaused;
        }

        /// <summary>
        /// Restarts a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>True on successfully restarting.</returns>
        public bool RestartService(string serviceName)
        {
            return this.RestartService(serviceName, DefaultTimeOut);
        }

        /// <summary>
        /// Restarts a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="timeoutMilliSec">The timeout milli sec.</param>
        /// <returns>True on successfully restarting.</returns>
        public bool RestartService(string serviceName, int timeoutMilliSec)
        {
            var isRestarted = false;
            var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliSec);

            try
            {
                var sc = new ServiceController(serviceName);
                // A service that cannot stop is started directly; Start on a running service
                // throws, so this returns false.
                if (sc.CanStop)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

                isRestarted = sc.Status == ServiceControllerStatus.Running;
                if (isRestarted)
                {
                    this.errorCount = 0;
                }
            }
            catch (System.Exception ex)
            {
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Error restarting service {0}: {1}", serviceName, ex.Message);
                }
            }

            return isRestarted;
        }

        /// <summary>
        /// Starts a Service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>True on successfully starting a service.</returns>
        public bool StartService(string serviceName)
        {
            return this.StartService(serviceName, DefaultTimeOut);
        }

        /// <summary>
        /// Starts a Service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="timeoutMilliSec">The timeout milli sec.</param>
        /// <returns>True on successfully starting a service.</returns>
        public bool StartService(string serviceName, int timeoutMilliSec)
        {
            bool isStarted = false;
            System.TimeSpan timeout = System.TimeSpan.FromMilliseconds(timeoutMilliSec);
            try
            {
                var sc = new ServiceController(serviceName);
                // An already running service counts as started without being touched.
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }

                isStarted = sc.Status == ServiceControllerStatus.Running;
                if (isStarted)
                {
                    this.errorCount = 0;
                }
            }
            catch (System.Exception ex)
            {
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Error starting service {0}: {1}", serviceName, ex.Message);
                }
            }

            return isStarted;
        }

        /// <summary>
        /// Stops a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <returns>True on successfully stoping.</returns>
        public bool StopService(string serviceName)
        {
            return this.StopService(serviceName, DefaultTimeOut);
        }

        /// <summary>
        /// Stops a service.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="timeoutMilliSec">The timeout milli sec.</param>
        /// <returns>True on successfully stoping.</returns>
        public bool StopService(string serviceName, int timeoutMilliSec)
        {
            var isStopped = false;
            var timeout = System.TimeSpan.FromMilliseconds(timeoutMilliSec);

            try
            {
                var sc = new ServiceController(serviceName);
                // If the service cannot stop, the result is true only if it was already stopped.
                if (sc.CanStop)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                isStopped = sc.Status == ServiceControllerStatus.Stopped;
                if (isStopped)
                {
                    this.errorCount = 0;
                }
            }
            catch (System.Exception ex)
            {
                this.errorCount++;
                if (this.errorCount <= ErrorLoggingLimit)
                {
                    this.logger.ErrorFormat("Error stopping service {0}: {1}", serviceName, ex.Message);
                }
            }

            return isStopped;
        }
    }
}
