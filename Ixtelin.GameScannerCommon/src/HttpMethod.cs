namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the HttpMethod.
    /// </summary>
    public enum HttpMethod
    {
        /// <summary>
        /// The GET.
        /// </summary>
        GET,

        /// <summary>
        /// The POST.
        /// </summary>
        POST,

        /// <summary>
        /// The PUT.
        /// </summary>
        PUT,

        /// <summary>
        /// The HEAD.
        /// </summary>
        HEAD,

        /// <summary>
        /// The DELETE.
        /// </summary>
        DELETE,

        /// <summary>
        /// The PATCH.
        /// </summary>
        PATCH
    }
}
