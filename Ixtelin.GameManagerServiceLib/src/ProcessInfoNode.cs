/*
 * Builds a tree of processes under a root process by matching each new process's parent PID
 * against the nodes, depth first. A process is attached only where the parent PID matches and the
 * process now holding that PID has the same name as the node, which rejects a reused PID. If the
 * parent has exited, the node's own name is trusted unless Stopped was called more than a second
 * earlier. A matching non-empty entry GUID skips all checks at the node where AddChild is first
 * called. New children inherit the node's GUID.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using Ixtelin.GameScannerCommon;

    public class ProcessInfoNode
    {
        #region Static Fields
        private const int MaxDepth = 15;

        /// <summary>
        /// Grace period after Stopped during which a parent process that has gone is still accepted
        /// by its remembered name.
        /// </summary>
        private static TimeSpan maxTimeStopped = TimeSpan.FromSeconds(1);
        #endregion

        #region Fields
        /// <summary>
        /// Null until Stopped is called; while it is null, a parent that has gone is always
        /// accepted.
        /// </summary>
        private DateTime? timeStopped;
        #endregion

        #region Constructors and Destructors
        public ProcessInfoNode(ProcessInfo processInfo)
        {
            ProcessInfo = processInfo;
            GameEntryGuid = Guid.Empty;

            ProcessInfoChildren = new List<ProcessInfoNode>();
        }

        public ProcessInfoNode(ProcessInfo processInfo, Guid gameEntryGuid)
        {
            ProcessInfo = processInfo;
            GameEntryGuid = gameEntryGuid;

            ProcessInfoChildren = new List<ProcessInfoNode>();
        }
        #endregion

        #region Public Properties
        public Guid GameEntryGuid { get; set; }

        public ProcessInfo ProcessInfo { get; set; }

        public List<ProcessInfoNode> ProcessInfoChildren { get; }
        #endregion

        #region Public Methods and Operators
        public bool AddChild(ProcessInfo info, int depth, Guid entryGuid)
        {
            if (entryGuid == GameEntryGuid && GameEntryGuid != Guid.Empty)
            {
                // Always add it.
                ProcessInfoChildren.Add(new ProcessInfoNode(info, entryGuid));
                return true;
            }

            // The recursion below uses the two-argument overload, so the GUID shortcut is tried
            // only on this node, never on its descendants.
            return AddChild(info, depth);
        }

        public bool AddChild(ProcessInfo info, int depth)
        {
            // Example: when called on the root with depth 0, nodes down to depth 14 can accept a
            // child, and the search stops at depth 15.
            if (depth >= MaxDepth)
            {
                return false;
            }

            bool childAdded = false;

            // When the PID matches, children are not searched even if the name check fails, so in
            // that case the method returns false.
            if (info.ParentProcessId == ProcessInfo.ProcessId)
            {
                string localParentProcessName;
                try
                {
                    Process parentProcess = Process.GetProcessById(info.ParentProcessId);
                    localParentProcessName = parentProcess.ProcessName;
                }
                catch (ArgumentException)
                {
                    if (!timeStopped.HasValue
                        || (DateTime.Now - timeStopped) <= maxTimeStopped)
                    {
                        // Use the cached parent anyway, because it just stopped and it should be legit.
                        localParentProcessName = ProcessInfo.ProcessName;
                    }
                    else
                    {
                        localParentProcessName = string.Empty;
                    }
                }
                catch (Exception)
                {
                    localParentProcessName = string.Empty;
                }

                try
                {
                    // Names are compared case-insensitively under the current culture, and an
                    // empty name on either side rejects the child.
                    if (!string.IsNullOrEmpty(localParentProcessName)
                        && !string.IsNullOrEmpty(ProcessInfo.ProcessName)
                        && ProcessInfo.ProcessName.Equals(localParentProcessName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        childAdded = true;
                        ProcessInfoChildren.Add(new ProcessInfoNode(info, GameEntryGuid));
                    }
                }
                catch (Exception)
                {
                }
            }
            else
            {
                foreach (ProcessInfoNode processInfoChild in ProcessInfoChildren)
                {
                    // Depth goes up once per level, so every sibling is tried at the same depth.
                    if (processInfoChild.AddChild(info, depth + 1))
                    {
                        childAdded = true;
                        break;
                    }
                }
            }

            return childAdded;
        }

        public void Stopped()
        {
            timeStopped = DateTime.Now;
        }
        #endregion
    }
}
