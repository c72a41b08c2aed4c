namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the download status of the big blob
    /// </summary>
    public enum EgidDownloadStatus
    {
        /// <summary>
        /// Download Succeeded
        /// </summary>
        DownloadSucceeded,

        /// <summary>
        /// Download Requested
        /// </summary>
        DownloadRequested,

        /// <summary>
        /// The update is not available
        /// </summary>
        UpdateNotAvailable,

        /// <summary>
        /// Download Failed
        /// </summary>
        DownloadFailed,

        /// <summary>
        /// The corrupted.
        /// </summary>
        DownloadCorrupted,

        /// <summary>
        /// Appended last, so existing members keep their numeric values; new members should also be
        /// added at the end.
        /// </summary>
        DownloadInProgress
    }
}
