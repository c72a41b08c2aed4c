using System.Net;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="ServiceResponse" />
    /// </summary>
    public class ServiceResponse : IServiceResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceResponse"/> class.
        /// </summary>
        /// <param name="headers">The headers.</param>
        /// <param name="responseData">The responseData.</param>
        /// <param name="statusCode">The statusCode.</param>
        public ServiceResponse(WebHeaderCollection headers, string responseData, HttpStatusCode statusCode)
        {
            // Headers may be null: error paths build responses with no headers.
            this.Headers = headers;
            this.ResponseData = responseData;
            this.StatusCode = statusCode;
        }

        /// <summary>
        /// Gets the Headers.
        /// </summary>
        public WebHeaderCollection Headers { get; private set; }

        /// <summary>
        /// Gets the ResponseData.
        /// </summary>
        public string ResponseData { get; private set; }

        /// <summary>
        /// Gets the StatusCode.
        /// </summary>
        public HttpStatusCode StatusCode { get; private set; }
    }
}
