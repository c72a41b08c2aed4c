using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with duration.
    /// </summary>
    public class GameSignatureWithDurationEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignatureWithDuration">GameSignatureWithDuration.</param>
        public GameSignatureWithDurationEventArgs(GameSignatureWithDuration gameSignatureWithDuration)
        {
            // The wrapper is held by reference, so listeners still holding it see any later change
            // to it.
            this.GameSignatureWithDuration = gameSignatureWithDuration;
        }

        #region properties
        /// <summary>
        /// Gets or sets a game signature with duration.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatureWithDuration")]
        public GameSignatureWithDuration GameSignatureWithDuration { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current GameSignatureWithDurationEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureWithDurationEventArgs object.</returns>
        public override string ToString()
        {
            // The nested ToString supplies duration and signature. A null wrapper prints as empty
            // text after the label.
            return $"GameSignatureWithDuration: {this.GameSignatureWithDuration}";
        }
    }
}
