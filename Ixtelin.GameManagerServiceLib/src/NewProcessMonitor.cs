/*
 * Turns a WMI process-trace subscription into ProcessStartedEvent and ProcessStoppedEvent
 * notifications. Start replaces the PID-to-path cache, fills it from a snapshot of running
 * processes on one task, starts the watcher on another, and runs a dequeue loop bound to a new
 * cancellation source. The watcher callback only enqueues. The loop takes each item, builds a
 * ProcessInfo (retrying once after three seconds when extraction fails) and raises the matching
 * event when a file path was found. Start events store the path by PID so the stop event can
 * report it and drop the entry. Stop stops the watcher, cancels the loop and discards queued
 * events.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using Ixtelin.GameScannerCommon;
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;

    public class NewProcessMonitor : IProcessMonitor, IDisposable
    {
        private const int MaxLogSkip = 20;
        private const string ProcessStartClassName = "Win32_ProcessStartTrace";
        private const string ProcessStopClassName = "Win32_ProcessStopTrace";
        /// <summary>
        /// Win32_ProcessStartTrace and Win32_ProcessStopTrace both derive from this class, so one
        /// query delivers both kinds; the dequeue loop tells them apart by class name.
        /// </summary>
        private const string WmiQuery = "SELECT * FROM Win32_ProcessTrace";
        private readonly log4net.ILog log;
        private readonly IProcessExtractor processExtractor;
        /// <summary>
        /// Guards isPaused and is held by the dequeue loop for the whole handling of one item, so
        /// Pause and Unpause wait until that item is done, including any three-second retry.
        /// </summary>
        private readonly object eventQueueLock = new object();
        private AutoResetEvent autoResetEvent;
        private CancellationTokenSource cancellationToken;
        private BlockingCollection<EventQueueData> eventQueue;
        private bool gettingProcesses;
        private bool isPaused;
        private IDisposable monitor;
        private bool monitorStarted;
        private ReaderWriterLockSlim myLock;
        /// <summary>
        /// Maps PID to file path. The snapshot writes it with TryAdd and start events with
        /// AddOrUpdate; stop events read and remove entries, and each Start replaces the whole
        /// dictionary.
        /// </summary>
        private ConcurrentDictionary<int, string> processNamesCache;
        private bool stopGettingProcesses;
        private ManagementEventWatcher processEvent;

        /// <summary>
        /// Creates the watcher but does not start it; no events are queued until Start subscribes
        /// to it and starts it.
        /// </summary>
        public NewProcessMonitor(log4net.ILog log, IProcessExtractor processExtractor)
        {
            this.log = log;
            this.processExtractor = processExtractor;
            processEvent = new ManagementEventWatcher(WmiQuery);
            myLock = new ReaderWriterLockSlim();
            stopGettingProcesses = false;
            gettingProcesses = false;
            autoResetEvent = new AutoResetEvent(false);
            eventQueue = new BlockingCollection<EventQueueData>(new ConcurrentQueue<EventQueueData>());

        }

        /// <summary>
        /// Stops the watcher if the object is collected without Dispose having been called.
        /// </summary>
        ~NewProcessMonitor()
        {
            Dispose();
        }

        public event EventHandler<ProcessMonitorChangedEventArgs> ProcessMonitorChangedEvent;

        public event EventHandler<ProcessInfoEventArgs> ProcessStartedEvent;

        public event EventHandler<ProcessInfoEventArgs> ProcessStoppedEvent;

        /// <summary>
        /// Raises the change event first. Then, only if this monitor's watcher had started, it
        /// starts the new monitor before stopping this one, so both may run for a moment.
        /// monitorStarted is set by Start's background task after the watcher starts, so a call
        /// made just after Start can see false and skip the handover.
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
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Only logs; the watcher and the dequeue loop keep their current state.
        /// </summary>
        public void OnError(Exception ex)
        {
            log?.Error("Error getting CimSubscriptionResult: " + ex.Message, ex);
        }

        /// <summary>
        /// Sets the flag that the dequeue loop polls; incoming events keep accumulating in the
        /// queue and are handled after Unpause.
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
            log.Info("Trying to start process monitor.");
            // A new cache per Start drops entries from an earlier run; the snapshot below refills
            // it for processes that are still running.
            processNamesCache = new ConcurrentDictionary<int, string>();

            // Runs concurrently with the watcher, so start events may be handled before the
            // snapshot ends; because the snapshot uses TryAdd, it never overwrites a path that a
            // start event already stored.
            Task.Run(() =>
            {
                try
                {
                    GetCurrentProcessPaths();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Error getting current processes: {0}", ex.Message);
                }
            });

            // A fresh source is needed because Stop and the failure path cancel the previous one,
            // and the loop ends as soon as the token held in this field is cancelled.
            cancellationToken = new CancellationTokenSource();

            Task.Run(() =>
            {
                try
                {
                    StartProcessMonitor();
                    monitorStarted = true;
                    log?.Debug("succeed to start process monitor ");
                }
                catch (Exception ex)
                {
                    // On failure the watcher is stopped, the loop started below is cancelled and
                    // pending events are discarded, which leaves the monitor in the same state as
                    // after Stop.
                    log?.Error("Failed to start process monitor: " + ex.Message, ex);
                    DisposeCim();
                    monitorStarted = false;

                    cancellationToken.Cancel();
                    eventQueue = new BlockingCollection<EventQueueData>(new ConcurrentQueue<EventQueueData>());
                    monitorStarted = false;
                }
                finally
                {
                    // Runs on success and on failure alike, so every Start leaves the monitor
                    // unpaused.
                    lock (eventQueueLock)
                    {
                        isPaused = false;
                    }
                }
            });

            // The loop starts without waiting for the watcher task, so it may poll an empty queue
            // until events arrive.
            Task.Factory.StartNew(EventDequeueThread, cancellationToken.Token);
        }

        public void Stop()
        {
            log.Debug("Stop process monitor.");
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
                // Cancelling ends the loop. Either the while condition sees the cancellation, or
                // the blocking TryTake throws OperationCanceledException, which the loop's catch
                // logs.
                cancellationToken.Cancel();
                // The watcher was stopped above, so replacing the queue drops every event not yet
                // taken.
                eventQueue = new BlockingCollection<EventQueueData>(new ConcurrentQueue<EventQueueData>());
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

        private void DisposeCim()
        {
            processEvent?.Stop();
        }

        private void EventDequeueThread()
        {
            try
            {
                log?.Info("get in process dequeue loop");
                while (!cancellationToken.IsCancellationRequested)
                {
                    bool paused;
                    lock (eventQueueLock)
                    {
                        paused = isPaused;
                    }

                    // While paused nothing is dequeued; the loop wakes every second to check the
                    // flag and the token again.
                    if (paused)
                    {
                        log?.Info("paused: Sleep 1 seconds to wait game scanning");
                        Thread.Sleep(1000);
                        continue;
                    }

                    lock (eventQueueLock)
                    {
                        int count = eventQueue.Count;
                        // Waits at most one second for an item, so the loop regularly returns to
                        // check cancellation and the pause flag.
                        bool success = eventQueue.TryTake(out EventQueueData eventData, 1000, this.cancellationToken.Token);
                        count = eventQueue.Count;

                        if (success && eventData != null)
                        {
                            // Only the two trace class names are handled; an item of any other
                            // class is taken and dropped.
                            switch (eventData.Args.NewEvent.ClassPath.ClassName)
                            {
                                case ProcessStartClassName:
                                    {
                                        // ignore is true only when the extractor marks the name as
                                        // ignorable; in that case no retry is made and no event is
                                        // raised.
                                        var procInfo = GetProcessInfo(eventData.Args.NewEvent.SystemProperties, eventData.DateTime, true, out bool ignore);
                                        if (procInfo == null && !ignore)
                                        {
                                            //Try one more time in case the process ended before we could rip it's data from the event.
                                            Thread.Sleep(3 * 1000);
                                            procInfo = GetProcessInfo(eventData.Args.NewEvent.SystemProperties, eventData.DateTime, true, out ignore);

                                        }

                                        // A result with a null or empty path, such as one for a
                                        // process that exited before its path could be read,
                                        // raises no event.
                                        if (procInfo != null && !string.IsNullOrEmpty(procInfo.FilePath))
                                        {
                                            NotifyProcessStarted(procInfo);
                                        }

                                        break;
                                    }

                                case ProcessStopClassName:
                                    {
                                        // On a stop the process is usually gone, so the path comes
                                        // from the cache that was filled at start or by the
                                        // snapshot.
                                        var procInfo = GetProcessInfo(eventData.Args.NewEvent.SystemProperties, eventData.DateTime, false, out bool ignore);
                                        if (procInfo == null && !ignore)
                                        {
                                            //Try one more time in case the process ended before we could rip it's data from the event.
                                            Thread.Sleep(3 * 1000);
                                            procInfo = GetProcessInfo(null, eventData.DateTime, false, out ignore);
                                        }

                                        if (procInfo != null && !string.IsNullOrEmpty(procInfo.FilePath))
                                        {
                                            NotifyProcessStopped(procInfo);
                                        }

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

        /// <summary>
        /// Fills the cache with the paths of processes running now. A failure for one process is
        /// logged and the loop moves on; the break on stopGettingProcesses still runs the finally,
        /// so the read lock is released.
        /// </summary>
        private void GetCurrentProcessPaths()
        {
            log?.Info("GetCurrentProcessPaths");

            myLock.EnterWriteLock();
            if (stopGettingProcesses)
            {
                return;
            }

            gettingProcesses = true;
            myLock.ExitWriteLock();

            Process[] processes = System.Diagnostics.Process.GetProcesses();
            foreach (Process process in processes)
            {
                try
                {
                    myLock.EnterReadLock();
                    if (stopGettingProcesses)
                    {
                        break;
                    }

                    string filePath = processExtractor.GetFilePath(process);
                    if (filePath != null)
                    {
                        processNamesCache.TryAdd(process.Id, filePath);
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Failed to get path for PID \"{0}\": {1}", process.Id, e.Message);
                }
                finally
                {
                    myLock.ExitReadLock();
                }
            }

            autoResetEvent.Set();
        }

        /// <summary>
        /// Scans a fresh process list for the PID so that GetProcessInfo can skip GetProcessById,
        /// which throws ArgumentException for a PID that is not running.
        /// </summary>
        private bool ProcessExists(int id)
        {
            Process[] processlist = Process.GetProcesses();
            foreach (Process process in processlist)
            {
                if (process.Id == id)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a ProcessInfo from the event's ProcessName, ProcessID and ParentProcessID
        /// properties. ignore is true only for an ignorable name. Any exception while reading the
        /// properties is logged and gives null with ignore false, which makes the caller retry
        /// once.
        /// </summary>
        private ProcessInfo GetProcessInfo(PropertyDataCollection properties, DateTime timestamp, bool isRunning, out bool ignore)
        {
            ProcessInfo procInfo;
            try
            {
                string processName = properties["ProcessName"].Value?.ToString();

                bool blocked = processExtractor.IsProcessNameIgnorable(processName);
                if (blocked)
                {
                    ignore = true;
                    return null;
                }

                // A missing or non-numeric ID parses to 0, and that 0 is then used as the PID and
                // as the cache key.
                int.TryParse(properties["ProcessID"].Value?.ToString(), out int processId);
                int.TryParse(properties["ParentProcessID"].Value?.ToString(), out int parentProcId);

                string procDisplayName = string.Empty;
                string filePath = string.Empty;
                if (isRunning)
                {
                    try
                    {
                        // If the process has already exited, filePath stays empty and the result
                        // is still non-null, so the caller neither retries nor raises a start
                        // event.
                        if (ProcessExists(processId))
                        {
                            Process proc = Process.GetProcessById(processId);

                            filePath = processExtractor.GetFilePath(proc);
                            procDisplayName = !string.IsNullOrEmpty(proc.MainWindowTitle) ? proc.MainWindowTitle : proc.ProcessName;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // The process vanished between the existence check and the lookup, so the
                        // WMI name stands in as both the path and the display name.
                        filePath = processName;
                        procDisplayName = processName;
                    }
                    catch (Exception e)
                    {
                        filePath = processName;
                        procDisplayName = processName;
                        log.ErrorFormat("Failed to get path for \"{0}\": {1}", filePath, e.Message);
                    }

                    if (filePath != null)
                    {
                        // Overwriting replaces a stale entry left by a reused PID. Example: a
                        // start for PID 4321 whose extractor returns a path stores that path here;
                        // the later stop for 4321 reads it and removes the key.
                        processNamesCache.AddOrUpdate(processId, key => filePath, (key, value) => filePath);
                    }
                }
                else
                {
                    if (processNamesCache.TryGetValue(processId, out string path))
                    {
                        filePath = path;
                        // Removing the entry keeps the cache from growing and from handing this
                        // path to a later process that reuses the PID.
                        processNamesCache.TryRemove(processId, out _);
                        procDisplayName = processName;
                    }
                    else
                    {
                        // A PID that was never cached reports its WMI name as the path; an example
                        // is a process running before Start whose path the snapshot failed to
                        // read.
                        filePath = processName;
                        procDisplayName = processName;
                    }
                }

                procInfo = new ProcessInfo(filePath, processId, parentProcId, timestamp, procDisplayName, processName);
            }
            catch (Exception e)
            {
                log?.Error("Error extracting ProcessInfo: " + e.Message, e);
                procInfo = null;
            }

            ignore = false;
            return procInfo;
        }

        private void NotifyProcessStarted(ProcessInfo processInfo)
        {
            ProcessStartedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));
        }

        private void NotifyProcessStopped(ProcessInfo processInfo)
        {
            ProcessStoppedEvent?.Invoke(this, new ProcessInfoEventArgs(processInfo));
        }

        /// <summary>
        /// Runs on the watcher's callback thread and only adds to whichever queue the field holds
        /// at that moment; all lookups happen in the dequeue loop.
        /// </summary>
        private void OnProcessEventArrived(object sender, EventArrivedEventArgs e)
        {
            var queueData = new EventQueueData(e);
            this.eventQueue.Add(queueData);
        }

        private void StartProcessMonitor()
        {
            // The cache is replaced in Start before the snapshot and the watcher begin, so every
            // start event sees a non-null dictionary that the snapshot also fills.
            processEvent.EventArrived -= this.OnProcessEventArrived;
            // Removing the handler before adding it keeps exactly one subscription when Start runs
            // again after Stop, so each event is queued only once.
            processEvent.EventArrived += this.OnProcessEventArrived;

            // An exception here reaches Start's task, which runs the failure cleanup and leaves
            // monitorStarted false.
            processEvent.Start();
        }
    }
}
