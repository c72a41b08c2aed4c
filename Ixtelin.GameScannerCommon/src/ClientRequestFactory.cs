using log4net;
using System;
using System.Text;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="ClientRequestFactory" />
    /// </summary>
    public class ClientRequestFactory : IClientRequestFactory
    {
        /// <summary>
        /// Defines the logger.
        /// </summary>
        private readonly ILog logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequestFactory"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public ClientRequestFactory(ILog logger)
        {
            // Shared by every request built here.
            this.logger = logger;
        }

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="data">The data.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        public IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string data)
        {
            // Redirect limit is always 1: only one redirect is followed.
            return new ClientRequest(endPoint, method, data, timeOut, this.logger, 1);
        }

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        public IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut)
        {
            return this.BuildRequest(endPoint, method, timeOut, null);
        }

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
        public IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string username, string password, string data)
        {
            var request = new ClientRequest(endPoint, method, data, timeOut, this.logger, 1);
            var authInfo = this.GenerateBasicAuthorizationHeader(username, password);
            // Added before execution, since request headers cannot be changed after the request is
            // sent.
            request.Headers.Add("Authorization", authInfo);
            // Content type is set only for authenticated requests; the other overloads leave it
            // unset.
            request.ContentType = "application/json";
            return request;
        }

        /// <summary>
        /// The BuildRequest.
        /// </summary>
        /// <param name="endPoint">The endPoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>The <see cref="IClientRequest"/>.</returns>
        public IClientRequest BuildRequest(string endPoint, HttpMethod method, int timeOut, string username, string password)
        {
            return this.BuildRequest(endPoint, method, timeOut, username, password, null);
        }

        /// <summary>
        /// The GenerateBasicAuthorizationHeader.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>The <see cref="string"/>.</returns>
        private string GenerateBasicAuthorizationHeader(string username, string password)
        {
            // ISO-8859-1 encoding: characters outside Latin-1 become '?'. A colon in the username
            // shifts where the password starts when the header is split. Example: "a" and "b" give
            // "a:b", encoded to "YTpi".
            var svcCredentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(username + ":" + password));

            return "Basic " + svcCredentials;
        }
    }
}
