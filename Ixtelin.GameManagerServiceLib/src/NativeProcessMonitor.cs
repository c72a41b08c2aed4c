/*
 * Watches process starts and stops and raises ProcessStartedEvent and ProcessStoppedEvent with a
 * ProcessInfo holding path, PID, parent PID, time, title and name. Events come from two feeds. In
 * the first, OnNext turns trace notifications (a class name plus XML properties) into CimInstance
 * objects on a blocking queue, which the loop started by Start drains while not paused. In the
 * second, NSWorkspace launch and terminate notifications are handled as soon as they arrive. Both
 * feeds resolve paths through the injected IProcessExtractor and share processNamesCache, a
 * PID-to-path map filled on start and consumed on stop, so a stopped process can be reported with
 * the path it had while running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using log4net;
using Microsoft.Win32;
using Ixtelin.GameScannerCommon;

namespace Ixtelin.GameManagerServiceLib
{
    public class NativeProcessMonitor : IProcessMonitor
    {
        private const int MaxLogSkip = 20;
        /// <summary>
        /// The two class names OnNext accepts and the dequeue loop switches on; notifications with
        /// any other class name are dropped.
        /// </summary>
        private const string ProcessStartClassName = "Win32_ProcessStartTrace";
        private const string ProcessStopClassName = "Win32_ProcessStopTrace";
        private const string WmiQuery = "SELECT * FROM Win32_ProcessTrace";

        private readonly ILog log;
        private readonly IProcessExtractor processExtractor;

        private readonly AutoResetEvent autoResetEvent;
        private CancellationTokenSource cancellationToken;
        /// <summary>
        /// Guards isPaused and is held by the dequeue loop across each take-and-handle cycle, so
        /// Pause, Unpause and Stop wait until the current event, including any 3-second retry
        /// sleep, is finished.
        /// </summary>
        private readonly object eventQueueLock = new object();
        private BlockingCollection<CimEventQueueData> eventQueue;
        private bool gettingProcesses;
        private bool isPaused;
        private IDisposable monitor;
        private bool monitorStarted;
        private NSObject launchObserver;
        private NSObject terminateObserver;
        /// <summary>
        /// Guards stopGettingProcesses for the initial scan, which takes the write lock to check
        /// the flag and a read lock around each process.
        /// </summary>
        private ReaderWriterLockSlim myLock;
        /// <summary>
        /// PID to resolved path. Start handling writes an entry and stop handling removes it, so a
        /// stopped process can still report where it ran from; start events overwrite because PIDs
        /// are reused, while the initial scan only adds.
        /// </summary>
        private ConcurrentDictionary<int, string> processNamesCache;
        private bool stopGettingProcesses;

        public NativeProcessMonitor(ILog log, IProcessExtractor processExtractor)
        {
            this.log = log;
            this.processExtractor = processExtractor;
            processNamesCache = new ConcurrentDictionary<int, string>();
            myLock = new ReaderWriterLockSlim();
            stopGettingProcesses = false;
            gettingProcesses = false;

            autoResetEvent = new AutoResetEvent(false);
            eventQueue = new BlockingCollection<CimEventQueueData>(new ConcurrentQueue<CimEventQueueData>());

            // The workspace observers are registered in the constructor, so launch and terminate
            // notifications arrive before Start is called and regardless of Stop or Pause, until
            // Dispose removes them.
            SetupNsWorkSpace();
        }

        ~NativeProcessMonitor()
        {
            Dispose();
        }

        /// <summary>
        /// Raised on the dequeue loop's thread for queued trace events and on the notification
        /// thread for NSWorkspace launches, so handlers can run on either.
        /// </summary>
        public event EventHandler<ProcessInfoEventArgs> ProcessStartedEvent;
        public event EventHandler<ProcessInfoEventArgs> ProcessStoppedEvent;
        public event EventHandler<ProcessMonitorChangedEventArgs> ProcessMonitorChangedEvent;

        /// <summary>
        /// The change event fires before anything else. If this monitor is running, the new one is
        /// started before this one stops, so at no point is neither monitor running.
        /// </summary>
        public void ChangeProcessMonitor(IProcessMonitor newProcessMonitor)
        {
            ProcessMonitorChangedEvent?.Invoke(this, new ProcessMonitorChangedEventArgs(this, newProcessMonitor));

            if (monitorStarted)
            {
                newProcessMonitor.Start();

                Stop();
            }
        }

        public void Dispose()
        {
            DisposeCim();
            ReleaseNSWorkspace();
        }

        public void OnCompleted()
        {

        }

        public void OnError(Exception ex)
        {
            log?.Error("Error getting CimSubscriptionResult: " + ex.Message, ex);
        }

        /// <summary>
        /// Only the two trace class names produce a queued event; other names are dropped silently,
        /// and the method returns 0 in every case.
        /// </summary>
        public int OnNext(StringBuilder env, StringBuilder xmlOutput)
        {
            if (env != null && xmlOutput != null)
            {
                CimInstance cimInstance = null;

                switch (env.ToString())
                {
                    case ProcessStartClassName:
                        cimInstance = new CimInstance();
                        cimInstance.CimSystemProperties.ClassName = ProcessStartClassName;
                        break;
                    case ProcessStopClassName:
                        cimInstance = new CimInstance();
                        cimInstance.CimSystemProperties.ClassName = ProcessStopClassName;
                        break;
                }

                if (cimInstance != null)
                {
                    // The XML becomes the property dictionary that GetProcessInfo reads by key:
                    // ProcessName, ProcessID and ParentProcessID.
                    List<Dictionary<string, Prop>> rawInstances = CimExtractorUtil.ExtractorCimProperties(xmlOutput);

                    cimInstance.CimInstanceProperties = CimExtractorUtil.RawPropsToDicProp(rawInstances);
                    CimEventQueueData cimEventQueueData = new CimEventQueueData(cimInstance);

                    // The collection is unbounded, so Add does not wait. Events added after Stop
                    // go into the fresh collection Stop created and are handled by the loop of the
                    // next Start.
                    eventQueue.Add(cimEventQueueData);

                    if (eventQueue.Count > 0)
                    {

                    }
                }
            }
            else
            {
                log?.Debug("failed to get event from wmi:");
            }

            return 0;
        }

        /// <summary>
        /// Pausing only halts the dequeue loop; OnNext keeps queueing while paused, and those
        /// events are handled after Unpause.
        /// </summary>
        public void Pause()
        {
            lock (eventQueueLock)
            {
                isPaused = true;
            }

        }

        public void Start()
        {
            log.Info("Start monitoring process start/stop events using ProcessTraceProcessMonitor.");

            // Need to run this process scanning because on general the start event is already occured
            // And we need to show the game icon as much as posible
            Task.Run(() =>
            {
                try
                {
                    // The scan runs in the background so Start returns at once; start events can
                    // race it, and the scan's TryAdd keeps any path a start event already stored.
                    GetCurrentProcessPaths();
                }
                catch (Exception exc)
                {
                    log.ErrorFormat("Error getting current processes: {0}", exc.Message);
                }
            });

            cancellationToken = new CancellationTokenSource();


            // The pause flag is cleared on a separate task, so right after Start returns, the loop
            // may still see isPaused true and sleep a second before taking events.
            Task.Run(() =>
            {
                lock (eventQueueLock)
                {
                    isPaused = false;
                }
            });

            // The token given to StartNew only keeps a not-yet-run task from starting; once
            // running, the loop stops by polling the cancellationToken field.
            Task.Factory.StartNew(EventDequeueThread, cancellationToken.Token);
            // ChangeProcessMonitor reads this flag to decide whether the replacement must be
            // started.
            monitorStarted = true;
        }

        /// <summary>
        /// Stop cancels cancellationToken, which only Start creates, so Start must have run first.
        /// </summary>
        public void Stop()
        {
            log.Debug("Stop monitoring process start/stop events using ProcessTraceProcessMonitor.");

            try
            {
                DisposeCim();
            }
            catch (Exception ex)
            {
                log?.Error("Error stopping process monitor: " + ex.Message, ex);
            }
            finally
            {
                // Cancelling ends the dequeue loop: either the while check fails, or TryTake
                // throws OperationCanceledException, which the loop's catch logs before returning.
                cancellationToken.Cancel();

                // Pending events are discarded by swapping in a new empty collection, not by
                // draining the old one.
                eventQueue = new BlockingCollection<CimEventQueueData>(new ConcurrentQueue<CimEventQueueData>());
                monitorStarted = false;
                lock (eventQueueLock)
                {
                    isPaused = false;
                }
            }
        }

        public void Unpause()
        {
            lock (eventQueueLock)
            {
                isPaused = false;
            }
        }

        #region Private

        private void DisposeCim()
        {

        }

        /// <summary>
        /// Runs until cancellation or an unhandled error, taking one event at a time, turning it
        /// into ProcessInfo and raising start or stop only when a non-empty FilePath was resolved.
        /// </summary>
        private void EventDequeueThread()
        {
            try
            {
                log?.Info("get in process dequeue loop");
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool paused;

                    lock (eventQueueLock)
                        paused = isPaused;

                    // While paused, the loop sleeps in 1-second steps and checks the flag again,
                    // leaving queued events in place.
                    if (paused)
                    {
                        log?.Info("paused: Sleep 1 seconds to wait game scanning");
                        Thread.Sleep(1000);
                        continue;
                    }

                    lock (eventQueueLock)
                    {
                        int count = eventQueue.Count;
                        CimEventQueueData queueData;

                        // Waits at most 1000 ms, so cancellation and pause are rechecked at least
                        // once a second when the queue is empty.
                        bool hasRunningEvents = eventQueue.TryTake(out queueData, 1000, cancellationToken.Token);
                        count = eventQueue.Count;
                        if (hasRunningEvents && queueData != null)
                        {
                            switch (queueData.CimInstance.CimSystemProperties.ClassName)
                            {
                                case ProcessStartClassName:
                                {
                                    bool isIgnored;
                                    ProcessInfo processInfo = GetProcessInfo(queueData.CimInstance.CimInstanceProperties, queueData.DateTime, true, out isIgnored);
                                    // A null with isIgnored false means extraction threw; after 3
                                    // seconds, one retry is made with the same properties.
                                    if (processInfo == null &&
                                        isIgnored == false)
                                    {
                                        // failed to call get process by id (cause process short live) / path return null , so we have to try to get process info again
                                        Thread.Sleep(3000);
                                        processInfo = GetProcessInfo(queueData.CimInstance.CimInstanceProperties, queueData.DateTime, true, out isIgnored);
                                    }
                                    if (processInfo != null &&
                                        !string.IsNullOrEmpty(processInfo.FilePath))
                                    {
                                        NotifyProcessStarted(processInfo);
                                    }

                                    break;
                                }

                                case ProcessStopClassName:
                                {
                                    bool isIgnored;
                                    ProcessInfo processInfo = GetProcessInfo(queueData.CimInstance.CimInstanceProperties, queueData.DateTime, false, out isIgnored);

                                    if (processInfo == null &&
                                        isIgnored == false)
                                    {
                                        // failed to call get process by id (cause process short live) / path return null , so we have to try to get process info again
                                        Thread.Sleep(3000);
                                        processInfo = GetProcessInfo(null, queueData.DateTime, false, out isIgnored);
                                    }

                                    if (processInfo != null &&
                                        !string.IsNullOrEmpty(processInfo.FilePath))
                                    {
                                        NotifyProcessStopped(processInfo);
                                    }

                                    break;
                                }

                                default:
                                {
                                    ProcessInfo pInfo = null;
                                    break;
                                }
                            }
                        }
                    }
                }

                log?.Info(" get out of process dequeue loop");
            }
            catch (Exception ex)
            {
                log?.Error("Error processing start/stop events: " + ex.Message, ex);
            }
        }

        private void GetCurrentProcessPaths()
        {
            //inital scan
            log?.Info("GetCurrentProcessPaths");
            // The write lock makes the stop-flag check and setting gettingProcesses atomic against
            // other lock users.
            myLock.EnterWriteLock();
            if (stopGettingProcesses)
                return;
            gettingProcesses = true;
            myLock.ExitWriteLock();

            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    myLock.EnterReadLock();
                    if (stopGettingProcesses)
                        break;
                    string path = processExtractor.GetFilePath(process);
                    if (path != null)
                    {
                        processNamesCache.TryAdd(process.Id, path);
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Failed to get path for PID \"{0}\": {1}", process.Id, ex.Message);
                }
                finally
                {
                    myLock.ExitReadLock();
                }
            }
            autoResetEvent.Set();
        }
        
        /// <summary>
        /// Walks every process to check the ID before GetProcessById, which throws
        /// ArgumentException for an unknown ID; a process can still exit between the two calls,
        /// which is why callers also catch ArgumentException.
        /// </summary>
        private bool ProcessExists(int id)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.Id == id)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null with ignore true for ignorable names, and null with ignore false when
        /// reading the properties throws, for example KeyNotFoundException for a missing key;
        /// otherwise it builds a ProcessInfo from the start or stop branch.
        /// </summary>
        private ProcessInfo GetProcessInfo(Dictionary<string, Prop> properties, DateTime timestamp, bool isRunning,
            out bool ignore)
        {
            ProcessInfo processInfo;

            try
            {
                var processName = properties["ProcessName"]?.ToString();

                if (processExtractor.IsProcessNameIgnorable(processName))
                {
                    ignore = true;
                    return null;
                }

                var processIdStr = properties["ProcessID"]?.ToString();
                var parentProcessIdStr = properties["ParentProcessID"]?.ToString();

                int processId;
                // A missing or non-numeric ID leaves the value 0.
                int.TryParse(processIdStr, out processId);

                int parentProcessId;
                int.TryParse(parentProcessIdStr, out parentProcessId);

                string title = string.Empty;
                string path = string.Empty;

                // If process is running, we must attempt to get path again because
                // path may not be available during the process start event
                if (isRunning)
                {
                    try
                    {
                        // If the process is already gone, path and title stay "", that empty path
                        // is cached, and the dequeue loop drops the event because FilePath is
                        // empty.
                        if (ProcessExists(processId))
                        {
                            Process process = Process.GetProcessById(processId);
                            path = processExtractor.GetFilePath(process);
                            if (!string.IsNullOrEmpty(process.MainWindowTitle))
                                title = process.MainWindowTitle;
                            else
                                title = process.ProcessName;
                        }
                    }
                    catch (ArgumentException ex) // No process running with ID
                    {
                        // Set it to the name we are given
                        path = processName;
                        title = processName;
                    }
                    catch (Exception ex)
                    {
                        // There was some unexpected error but should not be attributed to the
                        // functionality of this monitor.
                        path = processName;
                        title = processName;
                        log.ErrorFormat("Failed to get path for \"{0}\": {1}", path, ex.Message);
                    }

                    if (path != null)
                    {
                        // Overwrites any older entry, since a PID from an earlier process can be
                        // reused.
                        processNamesCache.AddOrUpdate(processId, key => path, (key, value) => path);
                    }
                }
                else
                {
                    string processPath;

                    // Example: PID 4242 cached as "C:\\Games\\x.exe" at start is reported with
                    // that path on stop and its entry removed; an uncached PID is reported under
                    // its process name.
                    if (processNamesCache.TryGetValue(processId, out processPath))
                    {
                        path = processPath;
                        string processNameOut;
                        processNamesCache.TryRemove(processId, out processNameOut);
                        title = processName;
                    }
                    else
                    {
                        path = processName;
                        title = processName;
                    }
                }

                processInfo = new ProcessInfo(path, processId, parentProcessId, timestamp, title, processName);
            }
            catch (Exception ex)
            {
                log?.Error("Error extracting ProcessInfo: " + ex.Message, ex);
                processInfo = null;
            }


            // Only the early return for ignorable names reports ignore as true; every other path,
            // including the catch, reaches this line.
            ignore = false;

            return processInfo;
        }

        private void NotifyProcessStarted(ProcessInfo processInfo)
        {
            ProcessStartedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));
        }

        private void NotifyProcessStopped(ProcessInfo processInfo)
        {
            ProcessStoppedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));
        }
        #endregion

        #region NativeProcessMonitor

        /// <summary>
        /// Mac version of GetProcessInfo taking the notification's strings. The time is when this
        /// runs (local DateTime.Now), not when the process launched.
        /// </summary>
        private ProcessInfo GetProcessInfoMac(string path, string name, string id, bool isRunning, out bool ignore)
        {
            ProcessInfo processInfo;
            var timestamp = DateTime.Now;
            try
            {
                var processName = name;

                if (processExtractor.IsProcessNameIgnorable(processName))
                {
                    ignore = true;
                    return null;
                }

                var processIdStr = id;

                int processId;
                int.TryParse(processIdStr, out processId);

                // The notification gives no parent, so the parent ID is set to the process's own
                // ID.
                var parentProcessId = processId;

                string title =string.Empty;
                string resolvedPath = string.Empty;

                // If process is running, we must attempt to get path again because
                // path may not be available during the process start event
                if (isRunning)
                {
                    try
                    {
                        if (ProcessExists(processId))
                        {
                            Process process = Process.GetProcessById(processId);
                            resolvedPath = processExtractor.GetFilePath(process);
                            // Only null from the extractor falls back to the notification's path;
                            // an empty string is kept as is.
                            if(resolvedPath==null)
                            { 
                                resolvedPath = path;
                            }
                            if (!string.IsNullOrEmpty(process.MainWindowTitle))
                                title = process.MainWindowTitle;
                            else
                                title = process.ProcessName;
                        }
                    }
                    catch (ArgumentException ex) // No process running with ID
                    {
                        // Set it to the name we are given
                        resolvedPath = processName;
                        title = processName;
                    }
                    catch (Exception ex)
                    {
                        // There was some unexpected error but should not be attributed to the
                        // functionality of this monitor.
                        resolvedPath = processName;
                        title = processName;
                        log.ErrorFormat("Failed to get path for \"{0}\": {1}", resolvedPath, ex.Message);
                    }

                    if (resolvedPath != null)
                    {
                        processNamesCache.AddOrUpdate(processId, key => resolvedPath, (key, value) => resolvedPath);
                    }
                }
                else
                {
                    string processPath;
                    if (processNamesCache.TryGetValue(processId, out processPath))
                    {
                        resolvedPath = processPath;
                        string processNameOut;
                        processNamesCache.TryRemove(processId, out processNameOut);
                        title = processName;
                    }
                    else
                    {
                        resolvedPath = processName;
                        title = processName;
                    }
                }

                processInfo = new ProcessInfo(resolvedPath, processId, parentProcessId, timestamp, title, processName);
                
            }
            catch (Exception ex)
            {
                log?.Error("Error extracting ProcessInfo: " + ex.Message, ex);
                processInfo = null;
            }
            ignore = false;

            return processInfo;
        }
        private void SetupNsWorkSpace()
        {
            // Turns off, for the whole application, the Xamarin.Mac check that throws when AppKit
            // is called from a thread other than the main one.
            NSApplication.CheckForIllegalCrossThreadCalls = false;

            // The returned observer tokens are kept because RemoveObserver needs them in
            // ReleaseNSWorkspace.
            launchObserver = NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(
            NSWorkspace.DidLaunchApplicationNotification,
            DidLaunchApp, null);

            terminateObserver = NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(
            NSWorkspace.DidTerminateApplicationNotification,
            DidTerminateApp, null);
        }

        /// <summary>
        /// The notification keys are read without null checks; a missing key throws on ToString.
        /// No event is raised when processInfo is null because the name was ignored or extraction
        /// failed.
        /// </summary>
        protected void DidLaunchApp(NSNotification n)
        {
            bool ignore;
            // The userInfo values are NSObjects, turned into strings with ToString before
            // GetProcessInfoMac parses the PID.
            var name = n.UserInfo[new NSString("NSApplicationName")];
            var path = n.UserInfo[new NSString("NSApplicationPath")];
            var id = n.UserInfo[new NSString("NSApplicationProcessIdentifier")];

            var processInfo = GetProcessInfoMac(path.ToString(), name.ToString(), id.ToString(), true,out ignore);
           
            // Writes every launch, including ignored ones, to standard output.
            Console.WriteLine(name.ToString() + " " + path.ToString() + " " + id.ToString());

            if (processInfo != null)
                ProcessStartedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));

        }
        /// <summary>
        /// Uses the cached path from launch when one exists; no event is raised when processInfo
        /// is null.
        /// </summary>
        protected void DidTerminateApp(NSNotification n)
        {
            bool ignore;
            var name = n.UserInfo[new NSString("NSApplicationName")];
            var path = n.UserInfo[new NSString("NSApplicationPath")];
            var id = n.UserInfo[new NSString("NSApplicationProcessIdentifier")];

            // In the stop branch the notification's path goes unused; the cached path or the name
            // is reported.
            var processInfo = GetProcessInfoMac(path.ToString(), name.ToString(), id.ToString(), false,out ignore);

            Console.WriteLine(name.ToString() + " " + path.ToString() + " " + id.ToString());

            if (processInfo != null)
                ProcessStoppedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));

        }

        private void ReleaseNSWorkspace()
        {
            // After removal, launch and terminate notifications no longer reach this monitor.
            NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(launchObserver);
            NSWorkspace.SharedWorkspace.NotificationCenter.RemoveObserver(terminateObserver);
        }
        #endregion
    }
}
