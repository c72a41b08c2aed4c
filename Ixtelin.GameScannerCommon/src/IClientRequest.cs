using System.Net;
using System.Threading.Tasks;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="IClientRequest" />.
    /// </summary>
    public interface IClientRequest
    {
        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        string ContentType { get; set; }

        /// <summary>
        /// Gets the web headers.
        /// </summary>
        WebHeaderCollection Headers { get; }

        /// <summary>
        /// Executes the request.
        /// </summary>
        /// <returns>Returns the service response.</returns>
        Task<IServiceResponse> ExecuteRequestAsync();
        /// <summary>
        /// Returns a body only when the response ETag equals the lowercase MD5 hex of the gzip
        /// bytes; the body is the decompressed text.
        /// </summary>
        Task<IServiceResponse> ExecuteRequestAsync2();
    }
}
