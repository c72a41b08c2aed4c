/*
 * Carries the monitor being replaced and its replacement; NewProcessMonitor.ChangeProcessMonitor
 * raises it with itself as the old monitor before the new one starts.
 */
namespace Ixtelin.GameManagerServiceLib
{
    using Ixtelin.GameScannerCommon;
    using System;

    public class ProcessMonitorChangedEventArgs : EventArgs
    {
        public ProcessMonitorChangedEventArgs(IProcessMonitor oldProcessMonitor, IProcessMonitor newProcessMonitor)
        {
            OldProcessMonitor = oldProcessMonitor;
            NewProcessMonitor = newProcessMonitor;
        }
        public IProcessMonitor NewProcessMonitor { get; }

        public IProcessMonitor OldProcessMonitor { get; }
    }
}
