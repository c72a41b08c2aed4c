using System;

namespace Ixtelin.GameManagerServiceLib
{
    /// <summary>
    /// Priority of a scan task.
    /// </summary>
    public enum ScanPriority : uint
    {
        /// <summary>
        /// The lowest priority of a task.
        /// </summary>
        Lowest = 0,
        /// <summary>
        /// Lower than <see cref="Low"/>.
        /// </summary>
        Lower,
        /// <summary>
        /// Lower than <see cref="Normal"/>.
        /// </summary>
        Low,
        /// <summary>
        /// The default priority.
        /// </summary>
        Normal,
        /// <summary>
        /// Higher than <see cref="Normal"/>.
        /// </summary>
        High,
        /// <summary>
        /// Higher than <see cref="High"/>.
        /// </summary>
        Higher,
        /// <summary>
        /// The highest priority of a task.
        /// </summary>
        Highest,
        /// <summary>
        /// Schedule immediately.
        /// </summary>
        Immediate
    }

    /// <summary>
    /// Steam app state flags.
    /// </summary>
    [Flags]
    public enum SteamStateFlags
    {
        /// <summary>
        /// Needs an update.
        /// </summary>
        UpdateRequired = 1 << 1,
        /// <summary>
        /// The game is currently installed on the drive.
        /// </summary>
        Installed = 1 << 2,
        /// <summary>
        /// Game files are missing.
        /// </summary>
        MissingFiles = 1 << 6,
        /// <summary>
        /// The update is paused.
        /// </summary>
        UpdatePaused = 1 << 9,
        /// <summary>
        /// The game is currently updating or downloading an update.
        /// </summary>
        UpdateStarted = 1 << 10
    }
}
