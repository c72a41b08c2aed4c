// Stand-in for the macOS AppKit framework on Linux: NSApplication's run loop is a wait that
// lasts until the process is asked to end (Ctrl+C, SIGTERM), which then exits the process.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Foundation;

namespace AppKit
{
    public class NSApplication : NSObject
    {
        private static readonly object gate = new object();
        private static readonly ManualResetEventSlim quitRequested = new ManualResetEventSlim(false);
        private static PosixSignalRegistration[] signalRegistrations;

        private NSApplication()
        {
        }

        /// <summary>Whether AppKit checks that it is called on the main thread. Nothing checks it here.</summary>
        public static bool CheckForIllegalCrossThreadCalls { get; set; } = true;

        /// <summary>Sets up the application; the stand-in has nothing to set up.</summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Runs the application: blocks the calling thread until SIGINT or SIGTERM arrives, then
        /// exits the process with code 0. Never returns.
        /// </summary>
        public static void Main(string[] args)
        {
            lock (gate)
            {
                if (signalRegistrations == null)
                {
                    Action<PosixSignalContext> onSignal = context =>
                    {
                        // Cancelling keeps the runtime from ending the process itself; this
                        // thread wakes Main, which exits in order.
                        context.Cancel = true;
                        quitRequested.Set();
                    };
                    signalRegistrations = new[]
                    {
                        PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal),
                        PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal),
                    };
                }
            }

            quitRequested.Wait();
            Environment.Exit(0);
        }
    }

    /// <summary>Base class of the object an application reports its life cycle to; the stand-in takes no delegate and calls none.</summary>
    public class NSApplicationDelegate : NSObject
    {
        public NSApplicationDelegate()
        {
        }

        public virtual void DidFinishLaunching(NSNotification notification)
        {
        }

        public virtual void WillTerminate(NSNotification notification)
        {
        }

        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            return false;
        }
    }
}
