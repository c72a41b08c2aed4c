using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with path.
    /// </summary>
    public class GameSignatureWithPathEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignatureWithPath">GameSignatureWithPath.</param>
        public GameSignatureWithPathEventArgs(GameSignatureWithPath gameSignatureWithPath)
        {
            // The wrapper is held by reference, so listeners still holding it see any later change
            // to it.
            this.GameSignatureWithPath = gameSignatureWithPath;
        }

        #region properties
        /// <summary>
        /// Gets or sets a game signature with path.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatureWithPath")]
        public GameSignatureWithPath GameSignatureWithPath { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current GameSignatureWithPathEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureWithPathEventArgs object.</returns>
        public override string ToString()
        {
            // The nested ToString supplies path and signature. A null wrapper prints as empty text
            // after the label.
            return $"GameSignatureWithPath: {this.GameSignatureWithPath}";
        }
    }
}
