using Ixtelin.GameScannerCommon;
using System;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Exposes the current ServiceSettings, reads the settings file, saves the settings and raises
    /// an event on updates.
    /// </summary>
    public interface IServiceSettingsManager
    {
        event EventHandler<ServiceSettingsUpdatedEventArgs> ServiceSettingsUpdatedEvent;

        ServiceSettings ServiceSettings { get; }

        ServiceSettings ReadServiceSettingsFile();

        void SaveSettings();
    }
}
