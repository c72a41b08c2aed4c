using System;
using System.Runtime.Serialization;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// GameInfo class that contains essential game information.
    /// </summary>
    [DataContract(Name = "GameInfo", Namespace = "")]
    public class GameInfo
    {
        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public GameInfo()
        {

        }

        /// <summary>
        /// This constructor copies the values of gameSignature.
        /// </summary>
        /// <param name="gameSignature"></param>
        public GameInfo(GameSignature gameSignature)
        {
            // A null signature leaves every field at its default, so IsNullOrEmptyInfo returns
            // true for the result.
            if (gameSignature != null)
            {
                INFO_DisplayName = gameSignature.DisplayName;
                INFO_EntryGUID = gameSignature.EntryGUID;
                INFO_LaunchExe = gameSignature.LaunchExe;
                INFO_GameID = gameSignature.GameID;
                // The SteamId is filled only for Steam-sourced signatures. Every other source gets
                // an empty string rather than null, so SourceExId from other stores is never
                // treated as a Steam id.
                INFO_SteamId = gameSignature.SourceEx == GameSignature.GameSourceEx.STEAM ? gameSignature.SourceExId : string.Empty;
            }
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the game display name.
        /// </summary>
        [DataMember(Name = "INFO_DisplayName")]
        public string INFO_DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        [DataMember(Name = "INFO_EntryGUID")]
        public Guid INFO_EntryGUID { get; set; }

        /// <summary>
        /// Gets or sets the game ID.
        /// </summary>
        [DataMember(Name = "INFO_GameID")]
        public string INFO_GameID { get; set; }

        /// <summary>
        /// Gets or sets the game launch path.
        /// </summary>
        [DataMember(Name = "INFO_LaunchExe")]
        public string INFO_LaunchExe { get; set; }

        /// <summary>
        /// Gets or sets the Steam Id.
        /// </summary>
        [DataMember(Name = "INFO_SteamId")]
        public string INFO_SteamId { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Check if all of the GameInfo data is null or empty
        /// </summary>
        /// <returns>true if no value is set; otherwise, false</returns>
        public bool IsNullOrEmptyInfo()
        {
            // All five fields must be unset. A non-empty Guid or a single non-empty string makes
            // the info count as set.
            return (
                string.IsNullOrEmpty(INFO_DisplayName) &&
                INFO_EntryGUID == Guid.Empty &&
                string.IsNullOrEmpty(INFO_GameID) &&
                string.IsNullOrEmpty(INFO_LaunchExe) &&
                string.IsNullOrEmpty(INFO_SteamId)
               );
        }

        /// <summary>
        /// Converts the GameInfo to a printable string.
        /// </summary>
        /// <returns>Name, Guid, LaunchExe, GameId, SteamId</returns>
        public override string ToString()
        {
            // Uses the same layout as GameSettings.ToString, so log lines from both types can be
            // compared directly.
            return string.Format("Name: {0}, EntryGuid: {1}, LaunchExe: {2}, GameID: {3}, SteamId: {4}", INFO_DisplayName, INFO_EntryGUID, INFO_LaunchExe, INFO_GameID, INFO_SteamId);
        }
        #endregion Public Methods
    }
}
