/*
 * Runs a macOS AppKit application whose main thread drives the Cocoa event loop while the web host
 * runs on a pool task. Logging, Sentry and the crash hooks are installed first, so they are in
 * place before the host starts.
 */
using AppKit;
using Foundation;

namespace Ixtelin.GameManagerService;

[Register("AppDelegate")]
public class AppDelegate : NSApplicationDelegate
{
    public AppDelegate() { } // Constructor

    public override void DidFinishLaunching(NSNotification notification)
    {
    }

    public override void WillTerminate(NSNotification notification)
    {
    }

    public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
    {
        return false; // Prevent app from closing when the window is closed
    }
}

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        ServiceLogProvider.SetupLogComponent();
        ServiceSentry.SetupSentryComponent();
        ServiceExceptionHandler.SetupExceptionHandler();

        // Runs on a pool thread because NSApplication.Main blocks this thread for the life of the
        // app.
        Task.Run(() => ServiceHostStarter.StartService(args));

        NSApplication.Init();
        NSApplication.Main(args);
    }
}
