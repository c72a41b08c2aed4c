using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    public class GameSignatureListWithUserIdEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="userId">UserId</param>
        /// <param name="gameSignatures">GameSignatures.</param>
        public GameSignatureListWithUserIdEventArgs(string userId, List<GameSignature> gameSignatures)
        {
            this.UserId = userId;
            this.GameSignatures = gameSignatures;
        }

        #region Properties
        /// <summary>
        /// Gets or sets a game signatures.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatures")]
        public List<GameSignature> GameSignatures { get; set; }

        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current GameSignatureListWithUserIdEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureListWithUserIdEventArgs object.</returns>
        public override string ToString()
        {
            string gameSignatureStr;
            // A null list and an empty list give different text: "GameSignatures: null" versus
            // "GameSignatures (0):".
            if (this.GameSignatures != null)
            {
                // The header has no line break, so the first signature shares its line. Each entry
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

            // The signature part comes last. When the list has entries, the result ends with a
            // line break.
            return $"UserId: {this.UserId}, {gameSignatureStr}";
        }
    }
}
