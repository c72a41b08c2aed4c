namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Members have implicit values 0 to 4, so reordering changes any stored numeric value.
    /// </summary>
    public enum EgidAccountType
    {
        /// <summary>
        /// The quality assurance.
        /// </summary>
        QualityAssurance,

        /// <summary>
        /// The marketing.
        /// </summary>
        Marketing,

        /// <summary>
        /// The product developer.
        /// </summary>
        ProductDeveloper,

        /// <summary>
        /// The Admin.
        /// </summary>
        Admin,

        /// <summary>
        /// The In Mgl Flag Only.
        /// </summary>
        InMglFlagOnly
    }
}
