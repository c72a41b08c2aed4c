using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    public class GameSignatureListEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="gameSignatures">GameSignatures.</param>
        public GameSignatureListEventArgs(List<GameSignature> gameSignatures)
        {
            this.GameSignatures = gameSignatures;
        }

        #region Properties
        /// <summary>
        /// Gets or sets game signatures.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatures")]
        public List<GameSignature> GameSignatures { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current GameSignatureListEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureListEventArgs object.</returns>
        public override string ToString()
        {
            // A null list and an empty list print differently: "GameSignatures: null" versus
            // "GameSignatures (0):".
            if (this.GameSignatures != null)
            {
                // The header has no line break, so the first signature follows the colon on the
                // same line. Each entry then ends with a newline; two entries A and B give
                // "GameSignatures (2):A", a newline, "B", a newline.
                StringBuilder stringBuilder = new StringBuilder(string.Format("GameSignatures ({0}):", this.GameSignatures.Count));

                foreach (GameSignature gameSignature in this.GameSignatures)
                {
                    // A null entry in the list throws here.
                    stringBuilder.AppendLine(gameSignature.ToString());
                }

                return stringBuilder.ToString();
            }

            return "GameSignatures: null";
        }
    }
}
