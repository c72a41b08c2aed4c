/*
 * Sets up log4net before anything logs. It exposes the Application Support path as the LogPath
 * global property and creates the main and crash repositories. Both are configured from
 * config.log4net in the Resources folder, and the file is watched for edits. If the file is
 * absent, the repositories stay unconfigured; any exception is swallowed so start-up continues.
 */
using log4net.Config;
using log4net.Appender;
using log4net;
using Ixtelin.GameManagerServiceLib;
using log4net.Util;
using log4net.Layout;

namespace Ixtelin.GameManagerService;

internal static class ServiceLogProvider
{
    public static void SetupLogComponent()
    {
        GlobalContext.Properties["LogPath"] = ServiceUtil.GetUserApplicationSupportDirectory();
        try
        {
            var ixtelinLogRepository = LogManager.CreateRepository(ServiceConstant.gms3LoggerName);
            var crashLogRepository = LogManager.CreateRepository(ServiceConstant.gms3CrashLoggerName);

            string executingAssemblyResources = ServiceUtil.GetExecutingAssemblyResources();
            if (!String.IsNullOrEmpty(executingAssemblyResources))
            {
                string log4netPath = Path.Combine(executingAssemblyResources, "config.log4net");
                if (File.Exists(log4netPath))
                {
                    XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(ServiceConstant.gms3LoggerName),
                        new FileInfo(log4netPath));
                    XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(ServiceConstant.gms3CrashLoggerName),
                        new FileInfo(log4netPath));
                }
            }
        }
        catch (Exception ex)
        {
        }

    }
}
