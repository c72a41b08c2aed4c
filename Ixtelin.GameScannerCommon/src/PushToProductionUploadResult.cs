using System;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Define result for one game upload.
    /// </summary>
    public class PushToProductionUploadResult
    {
        /// <summary>
        /// Initialize an instance of PushToProductionUploadResult with given parameters.
        /// </summary>
        /// <param name="gameGuid">Guid of the game.</param>
        /// <param name="status">upload status defined in EgidUploadStatus.</param>
        public PushToProductionUploadResult(Guid gameGuid, EgidUploadStatus status)
        {
            // Both values are stored as given. The properties stay settable, so a result can still
            // be changed after construction.
            this.GameGuid = gameGuid;
            this.Status = status;
        }

        /// <summary>
        /// Gets or sets Guid of the game.
        /// </summary>
        public Guid GameGuid { get; set; }

        /// <summary>
        /// Gets or sets upload status defined in EgidUploadStatus.
        /// </summary>
        public EgidUploadStatus Status { get; set; }
    }
}
