namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the upload status type.
    /// </summary>
    public enum EgidUploadStatus
    {
        /// <summary>
        /// Upload Successful
        /// </summary>
        UploadSucceeded,

        /// <summary>
        /// Upload Requested
        /// </summary>
        UploadRequested,

        /// <summary>
        /// Upload Failed
        /// </summary>
        UploadFailed,

        /// <summary>
        /// Appended last, so existing members keep their numeric values; new members should also be
        /// added at the end.
        /// </summary>
        UploadInProgress
    }
}
