using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with pid.
    /// </summary>
    public class GameSignatureWithPidEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignatureWithPid">GameSignatureWithPid.</param>
        public GameSignatureWithPidEventArgs(GameSignatureWithPid gameSignatureWithPid)
        {
            // The wrapper is held by reference, so listeners still holding it see any later change
            // to it.
            this.GameSignatureWithPid = gameSignatureWithPid;
        }

        #region properties
        /// <summary>
        /// Gets or sets a game signature with pid.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatureWithPid")]
        public GameSignatureWithPid GameSignatureWithPid { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current GameSignatureWithPidEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureWithPidEventArgs object.</returns>
        public override string ToString()
        {
            // The nested ToString supplies pid and signature. A null wrapper prints as empty text
            // after the label.
            return $"GameSignatureWithPid: {this.GameSignatureWithPid}";
        }
    }
}
