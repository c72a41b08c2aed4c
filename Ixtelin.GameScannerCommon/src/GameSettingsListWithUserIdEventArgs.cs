using System;

using Newtonsoft.Json;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// This pairs one settings object with a user id. The JSON keys gameSettings and userId are
    /// fixed by the attributes below.
    /// </summary>
    public class GameSettingsListWithUserIdEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="gameSettings">Contained GameSettings</param>
        /// <param name="userId">Contained userId</param>
        public GameSettingsListWithUserIdEventArgs(GameSettings gameSettings, string userId)
        {
            this.GameSettings = gameSettings;
            this.UserId = userId;
        }

        [JsonProperty(PropertyName = "gameSettings")]
        public GameSettings GameSettings { get; set; }

        [JsonProperty(PropertyName = "userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Gets a string that represents the current GameSettings object.
        /// </summary>
        /// <returns>A string that represents the GameSettings object.</returns>
        public override string ToString()
        {
            // Null values print as empty text after their labels instead of throwing.
            return $"GameSettings: {this.GameSettings}, UserId: {this.UserId}";
        }
    }
}
