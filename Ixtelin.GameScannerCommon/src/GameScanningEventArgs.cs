using System;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define event arguments for the game scanning state.
    /// </summary>
    public class GameScanningEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor of GameScanningEventArgs.
        /// </summary>
        /// <param name="isStarted">Is Started</param>
        public GameScanningEventArgs(bool isStarted)
        {
            // The flag is stored as given. The same args type covers both the started and the
            // not-started case, and false is also the default.
            this.Started = isStarted;
        }

        /// <summary>
        /// Gets or sets whether or not the scanning started.
        /// </summary>
        public bool Started { get; set; }
    }
}
