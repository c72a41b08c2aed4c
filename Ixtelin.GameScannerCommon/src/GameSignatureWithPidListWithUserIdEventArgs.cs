using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define game signature with pid with extra userId information.
    /// </summary>
    public class GameSignatureWithPidListWithUserIdEventArgs : EventArgs
    {
        /// <summary>   
        /// Constructor.
        /// </summary>
        /// <param name="userId">UserId</param>
        /// <param name="gameSignatures">GameSignatureWithPid.</param>
        public GameSignatureWithPidListWithUserIdEventArgs(string userId, List<GameSignatureWithPid> gameSignatures)
        {
            this.UserId = userId;
            this.GameSignatures = gameSignatures;
        }

        #region Properties
        /// <summary>
        /// Gets or sets a list of game signatures with pid.
        /// </summary>
        [JsonProperty(PropertyName = "gameSignatures")]
        public List<GameSignatureWithPid> GameSignatures { get; set; }

        /// <summary>
        /// Gets or sets UserId.
        /// </summary>
        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }
        #endregion

        /// <summary>
        /// Gets a string that represents the current GameSignatureWithPidListWithUserIdEventArgs object.
        /// </summary>
        /// <returns>A string that represents the GameSignatureWithPidListWithUserIdEventArgs object.</returns>
        public override string ToString()
        {
            string gameSignatureStr;
            // A null list and an empty list give different text: "GameSignatures: null" versus
            // "GameSignatures (0):".
            if (this.GameSignatures != null)
            {
                // The header has no line break, so the first entry shares its line. Each entry
                // then ends with a newline; two entries give "GameSignatures (2):" followed by two
                // newline-terminated lines.
                StringBuilder stringBuilder = new StringBuilder(string.Format("GameSignatures ({0}):", this.GameSignatures.Count));

                foreach (GameSignatureWithPid gameSignature in this.GameSignatures)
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
