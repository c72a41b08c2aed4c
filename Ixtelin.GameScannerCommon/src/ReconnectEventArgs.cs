using System;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define event arguments for a reconnection.
    /// </summary>
    public class ReconnectEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor of ReconnectEventArgs.
        /// </summary>
        /// <param name="restarted">Whether or not the connection got restarted</param>
        public ReconnectEventArgs(bool restarted)
        {
            // The flag is stored as given. False is also the value of a default bool.
            this.Restarted = restarted;
        }

        /// <summary>
        /// Gets or sets whether or not the connection got restarted.
        /// </summary>
        public bool Restarted { get; set; }
    }
}
