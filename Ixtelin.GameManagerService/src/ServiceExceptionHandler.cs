/*
 * Reports crashes. On an unhandled exception, or on a process exit not marked graceful, it
 * serializes the exception to JSON in a CrashLogs folder and launches CrashReporter.exe with that
 * file and the file version. The two hooks share static state: UnhandledException is preferred
 * over ProcessExitException, and the sent flag stops a second reporter launch.
 */
using Newtonsoft.Json;
using System.Diagnostics;
using System.Text;
using log4net;

namespace Ixtelin.GameManagerService;

internal static class ServiceExceptionHandler
{
    /// <summary>
    /// Set by the hosted service's StopAsync; when it is true, the exit handler reports nothing.
    /// </summary>
    public static volatile bool IsServiceStoppedGracefully = false;
    static volatile bool sent = false;
    static Exception UnhandledException;
    public static Exception ProcessExitException;

    private static ILog logger = LogManager.GetLogger(ServiceConstant.gms3CrashLoggerName, ServiceConstant.gms3CrashLoggerName);

    public static void SetupExceptionHandler()
    {
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnexpectedExceptionHandler);
        AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
    }

    static void CurrentDomain_ProcessExit(object sender, EventArgs e)
    {
        if (IsServiceStoppedGracefully) return;
        if (UnhandledException is not null)
        {
            UploadException(UnhandledException);
        }
        else if (ProcessExitException is not null)
        {
            UploadException(ProcessExitException);
        }
        else
        {
            UploadException(new Exception("Service stopped unexceptedly"));
        }
        sent = true;
        logger?.Error(e);
        // Holds the exiting process for 5 s after the report is started.
        Task.Delay(5000).Wait();
    }

    static void UnexpectedExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
        if (args is not null && args.ExceptionObject is not null)
        {
            Exception e = (Exception)args.ExceptionObject;
            UnhandledException = e;
            logger?.Fatal(e);
        }
        else
        {
            UnhandledException = new Exception("Service stopped with unknown exception");
        }
        UploadException(UnhandledException);
        sent = true;
    }

    static void UploadException(Exception e)
    {
        var json = JsonConvert.SerializeObject(e, Newtonsoft.Json.Formatting.Indented);

        var logDir = Path.Combine(ServiceUtil.GetUserApplicationSupportDirectory(), "Ixtelin", "GameManager3", "CrashLogs");
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        // A random name keeps each dump separate, so a crash followed by the exit event leaves two
        // files.
        var fileName = Path.Combine(logDir, Path.GetRandomFileName());
        File.WriteAllText(fileName, json, Encoding.UTF8);
        var reporterPath = Path.Combine(ServiceUtil.GetRunningPath(), "CrashReporter.exe");
        var startInfo = new ProcessStartInfo(reporterPath);
        startInfo.ArgumentList.Add("-path");
        startInfo.ArgumentList.Add(fileName);
        startInfo.ArgumentList.Add("-version");
        startInfo.ArgumentList.Add(ServiceUtil.GetAsmVersion()?.ToString() ?? string.Empty);

        // The JSON file is written on every call, but the reporter is launched only while sent is
        // false. Each handler sets sent after its upload, so a later exit event writes a file
        // without a second launch.
        if (sent) return;
        Process.Start(startInfo);
        sent = false;
    }
}
