using Ixtelin.GameScannerCommon;
using System;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Reports process starts and stops through events and has Start/Stop and Pause/Unpause
    /// controls. ChangeProcessMonitor takes another IProcessMonitor, and a separate event covers
    /// monitor changes.
    /// </summary>
    public interface IProcessMonitor
    {
        event EventHandler<ProcessMonitorChangedEventArgs> ProcessMonitorChangedEvent;

        event EventHandler<ProcessInfoEventArgs> ProcessStartedEvent;

        event EventHandler<ProcessInfoEventArgs> ProcessStoppedEvent;

        void ChangeProcessMonitor(IProcessMonitor newProcessMonitor);

        void Pause();

        void Start();

        void Stop();

        void Unpause();
    }
}
