using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// This names the signature that changed and the name of the changed property. PropertyName is
    /// plain text, so it must match exactly the name the receiver compares against.
    /// </summary>
    public class GameSignatureUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignature">GameSignature.</param>
        /// <param name="propertyName">Updated Property Name.</param>
        public GameSignatureUpdatedEventArgs(GameSignature gameSignature, string propertyName)
        {
            // Both values are stored as given, with no check that the name belongs to a real
            // property of GameSignature.
            this.GameSignature = gameSignature;
            this.PropertyName = propertyName;
        }

        #region properties
        /// <summary>
        /// Gets or sets a game signature.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignature")]
        public GameSignature GameSignature { get; set; }

        /// <summary>
        /// Gets or sets the updated property name.
        /// </summary>
        [JsonProperty(PropertyName = "propertyName")]
        public string PropertyName { get; set; }
        #endregion properties

        /// <summary>
        /// Gets a string that represents the current GameSignatureUpdatedEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureUpdatedEventArgs object.</returns>
        public override string ToString()
        {
            // Null values print as empty text after their labels.
            return $"GameSignature: {this.GameSignature}, PropertyName: {this.PropertyName}";
        }
    }
}
