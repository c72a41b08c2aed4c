using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// The signature is held by reference, so a listener sees later changes made to that same
    /// object.
    /// </summary>
    public class GameSignatureEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignature">GameSignature.</param>
        public GameSignatureEventArgs(GameSignature gameSignature)
        {
            this.GameSignature = gameSignature;
        }

        #region properties
        /// <summary>
        /// Gets or sets a game signature.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignature")]
        public GameSignature GameSignature { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current GameSignature object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureEventArgs object.</returns>
        public override string ToString()
        {
            // This calls ToString directly, unlike the interpolating args types. A null
            // GameSignature therefore throws NullReferenceException here instead of printing empty
            // text.
            return this.GameSignature.ToString();
        }
    }
}
