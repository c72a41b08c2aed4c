using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    public class ScannedGameSignatureListEventArgs : EventArgs
    {
        /// <summary>
        /// GameScan Status Constructor.
        /// </summary>
        /// <param name="gameSignatures">GameSignatures status.</param>
        /// <param name="scanCompleted">Whether or not to scan process completed.</param>
        public ScannedGameSignatureListEventArgs(List<GameSignature> gameSignatures, bool scanCompleted)
        {
            this.GameSignatures = gameSignatures;
            // ScanCompleted is independent of the list, so a list may arrive with false while more
            // results follow.
            this.ScanCompleted = scanCompleted;
        }

        #region Properties
        /// <summary>
        /// Gets or sets game signature's game status.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatures")]
        public List<GameSignature> GameSignatures { get; set; }

        /// <summary>
        /// Whether or not scan process completed
        /// </summary>
        [JsonProperty(PropertyName = "scanCompleted")]
        public bool ScanCompleted { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current ScannedGameSignatureListEventArgs object.
        /// </summary>
        /// <returns>A string that represents the ScannedGameSignatureListEventArgs object.</returns>
        public override string ToString()
        {
            string gameSignatureStr;
            // A null list and an empty list give different text: "GameSignatures: null" versus
            // "GameSignatures (0):".
            if (this.GameSignatures != null)
            {
                // The header has no line break, so the first entry shares its line. Each entry
                // then ends with a newline.
                StringBuilder stringBuilder = new StringBuilder(string.Format("GameSignatures ({0}):", this.GameSignatures.Count));

                foreach (GameSignature gameSignature in this.GameSignatures)
                {
                    // A null entry in the list throws here, so the whole ToString fails.
                    stringBuilder.AppendLine(gameSignature.ToString());
                }

                gameSignatureStr = stringBuilder.ToString();
            }
            else
            {
                gameSignatureStr = "GameSignatures: null";
            }

            // The flag comes first, and the result ends with a line break whenever the list has
            // entries.
            return $"ScanCompleted: {this.ScanCompleted}, {gameSignatureStr}";
        }
    }
}
