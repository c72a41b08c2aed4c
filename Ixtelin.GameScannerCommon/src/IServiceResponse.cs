/*
 * Result of a web call: response headers, body text and HTTP status code.
 */
using System.Net;

namespace Ixtelin.GameScannerCommon
{
    public interface IServiceResponse
    {
        WebHeaderCollection Headers { get; }

        string ResponseData { get; }

        HttpStatusCode StatusCode { get; }
    }
}
