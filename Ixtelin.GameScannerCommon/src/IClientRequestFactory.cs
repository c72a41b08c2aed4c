namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="IClientRequestFactory" />.
    /// </summary>
    public interface IClientRequestFactory
    {
        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="data">The data.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string data);

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut);

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="data">The data.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string username, string password, string data);

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string username, string password);
    }
}
