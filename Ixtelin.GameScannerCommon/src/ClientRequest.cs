/*
 * Sends one HTTP request and wraps the outcome in a ServiceResponse holding headers, body text and
 * status code. The constructor stores the method, body, timeout and redirect limit, then builds an
 * HttpWebRequest through CreateWebRequest. Callers may set ContentType and Headers on that request
 * before executing it. ExecuteRequestAsync sends the request, follows 301 and 302 by rebuilding it
 * from the Location header and calling itself, and turns failures into BadRequest responses or
 * null instead of throwing. ExecuteRequestAsync2 issues a GET through HttpClient to the same URI
 * and accepts the body only when its MD5 matches the ETag, then gunzips it; both methods share
 * redirectionCounter and replace webRequest on each redirect.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Text;
using log4net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Defines the <see cref="ClientRequest" />
    /// </summary>
    public class ClientRequest : IClientRequest
    {
        /// <summary>
        /// Defines the data.
        /// </summary>
        private readonly string data;
        /// <summary>
        /// Defines the logger.
        /// </summary>
        private readonly ILog logger;
        /// <summary>
        /// Defines the method.
        /// </summary>
        private readonly HttpMethod method;
        /// <summary>
        /// Defines the redirectLimit.
        /// </summary>
        private readonly int redirectLimit;
        /// <summary>
        /// Defines the timeOut.
        /// </summary>
        private readonly int timeOut;

        /// <summary>
        /// Defines the redirectionCounter.
        /// </summary>
        private int redirectionCounter;
        /// <summary>
        /// Defines the webRequest.
        /// </summary>
        private HttpWebRequest webRequest;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="data">The data.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="redirectLimit">The redirectLimit.</param>
        public ClientRequest(string endpoint, HttpMethod method, string data, int timeOut, ILog logger, int redirectLimit = 1)
        {
            // The method, body and timeout are kept so that a redirect can rebuild an equivalent
            // request for the new location.
            this.method = method;
            this.data = data;
            this.logger = logger;
            this.timeOut = timeOut;
            this.redirectLimit = redirectLimit;

            // The request is built eagerly, so an endpoint that WebRequest.Create rejects makes
            // the constructor throw, not the execute methods.
            this.webRequest = this.CreateWebRequest(endpoint, method, data, timeOut);
            // The counter starts at zero and is never reset afterwards, so redirectLimit caps
            // redirects across every execute call made on this instance.
            this.redirectionCounter = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="method">The method.</param>
        /// <param name="timeOut">The timeOut.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="redirectLimit">The redirectLimit.</param>
        public ClientRequest(string endpoint, HttpMethod method, int timeOut, ILog logger, int redirectLimit = 1)
            : this(endpoint, method, null, timeOut, logger, redirectLimit)
        {
        }

        /// <summary>
        /// Gets or sets the ContentType.
        /// </summary>
        public string ContentType
        {
            // Returns null when no request exists instead of throwing; the setter likewise drops
            // the value in that case.
            get { return this.webRequest == null ? null : this.webRequest.ContentType; }
            set
            {
                if (this.webRequest == null)
                {
                    return;
                }

                this.webRequest.ContentType = value;
            }
        }

        /// <summary>
        /// Gets the Headers.
        /// </summary>
        public WebHeaderCollection Headers
        {
            // Headers and ContentType set on this request are not copied by CreateWebRequest, so a
            // redirect sends the new request without them.
            get { return this.webRequest.Headers; }
        }

        /// <summary>
        /// The ExecuteRequestAsync.
        /// </summary>
        /// <returns>The <see cref="Task{IServiceResponse}"/>.</returns>
        public async Task<IServiceResponse> ExecuteRequestAsync()
        {
            IServiceResponse serviceResponse = null;

            // The outer try covers sending and reading. WebException carries error statuses with
            // their response, and any other exception becomes an empty BadRequest response.
            try
            {
                //Send Data if needed - else will do a get command
                if (!string.IsNullOrEmpty(this.data))
                {
                    // The same UTF-8 encoding is used in CreateWebRequest for ContentLength, so
                    // the written byte count matches the declared length.
                    var postDataByteArray = Encoding.UTF8.GetBytes(this.data);
                    // The request stream is opened only for a non-empty body; with null or empty
                    // data nothing is written and the verb goes out without a body.
                    using (var requestStream = await this.webRequest.GetRequestStreamAsync())
                    {
                        requestStream.Write(postDataByteArray, 0, postDataByteArray.Length);
                    }
                }

                var webResponse = await this.webRequest.GetResponseAsync();
                var response = (HttpWebResponse)webResponse;
                // Only 301 and 302 are followed here; 303, 307 and 308 fall through and are read
                // like any other response.
                if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found)
                {
                    // Trace with redirectLimit 1: the first 302 raises the counter to 1 and
                    // recurses. A second 302 fails 1 < 1, so that response's own body and Found
                    // status become the result.
                    if (this.redirectionCounter < this.redirectLimit)
                    {
                        this.redirectionCounter++;
                        var location = response.Headers[HttpResponseHeader.Location];
                        this.logger.WarnFormat("EGID service is reporting status code: {0} - redirected to - {1}",
                            response.StatusCode, location);

                        // A missing Location header gives null here, which makes WebRequest.Create
                        // throw; the catch-all below then reports BadRequest.
                        this.webRequest = this.CreateWebRequest(location, this.method, this.data, this.timeOut);
                        serviceResponse = await this.ExecuteRequestAsync();
                        return serviceResponse;
                    }
                }
                // A 304 on this path yields a null body, while the WebException path below reports
                // 304 with an empty string, so the body alone does not mark a 304.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    serviceResponse = new ServiceResponse(response.Headers, null, response.StatusCode);
                    return serviceResponse;
                }

                //Read from response
                var responseString = string.Empty;
                // Read failures are logged and swallowed, leaving responseString empty while the
                // received status code is still reported.
                try
                {
                    using (var receiveStream = response.GetResponseStream())
                    {
                        if (receiveStream != null)
                        {
                            // StreamReader detects a byte-order mark and otherwise decodes as
                            // UTF-8; the charset in Content-Type is not consulted.
                            using (var reader = new StreamReader(receiveStream))
                            {
                                responseString = await reader.ReadToEndAsync();
                            }
                        }
                        else
                        {
                            this.logger.Error("The response stream is null");
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("Error reading response stream", ex);
                }

                serviceResponse = new ServiceResponse(response.Headers, responseString, response.StatusCode);
            }
            catch (WebException ex)
            {
                // ex.Response is null when no response arrived, such as a timeout or a
                // name-resolution failure; then nothing inside runs and the method returns null
                // rather than a ServiceResponse.
                try
                {
                    using (var response = (HttpWebResponse)ex.Response)
                    if (response != null)
                    {
                        // GetResponseAsync throws WebException for error statuses, so redirects
                        // are checked again on this path against the same shared counter.
                        if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found)
                        {
                            if (this.redirectionCounter < this.redirectLimit)
                            {
                                this.redirectionCounter++;
                                var location = response.Headers[HttpResponseHeader.Location];
                                this.logger.WarnFormat(
                                    "EGID service is reporting status code: {0} - redirected to - {1}",
                                    response.StatusCode, location);

                                this.webRequest = this.CreateWebRequest(location, this.method, this.data, this.timeOut);
                                // Disposing before recursing frees this response while the new
                                // request runs; the enclosing using disposing it again on exit has
                                // no further effect.
                                response.Dispose();
                                serviceResponse = await this.ExecuteRequestAsync();
                                return serviceResponse;
                            }
                        }
                        if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            serviceResponse = new ServiceResponse(response.Headers, string.Empty, response.StatusCode);
                            return serviceResponse;
                        }
                        else
                        {
                            // Every other status is reported as BadRequest with null headers, and
                            // the server's error body is kept; for example, a 404 with body "not
                            // found" becomes (null, "not found", BadRequest).
                            this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", ex.Message);
                            var responseString = string.Empty;
                            try
                            {
                                var exceptionDataStream = response.GetResponseStream();
                                if (exceptionDataStream != null)
                                {
                                    using (var reader = new StreamReader(exceptionDataStream))
                                    {
                                        responseString = await reader.ReadToEndAsync();
                                    }

                                    if (!string.IsNullOrEmpty(responseString))
                                    {
                                        this.logger.ErrorFormat("Response: {0}", responseString);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Ignored
                            }

                            serviceResponse = new ServiceResponse(null, responseString, HttpStatusCode.BadRequest);
                        }
                    }
                }
                catch (Exception exc)
                {

                    // Reached when handling the error response itself throws, for example on a
                    // missing Location during a redirect; the result is an empty BadRequest.
                    this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", exc.Message);
                    serviceResponse = new ServiceResponse(null, string.Empty, HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                // Catches everything that is not a WebException, such as a failure to build the
                // redirected request, and reports an empty BadRequest.
                this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", ex.Message);
                serviceResponse = new ServiceResponse(null, string.Empty, HttpStatusCode.BadRequest);
            }

            return serviceResponse;
        }

        /// <summary>
        /// The ExecuteRequestAsync.
        /// </summary>
        /// <returns>The <see cref="Task{IServiceResponse}"/>.</returns>
        public async Task<IServiceResponse> ExecuteRequestAsync2()
        {
            // A new HttpClient is created for each call and disposed in the finally block, so no
            // client state is kept between calls.
            var httpClient = new HttpClient();

            // The no-cache directive asks caches along the path not to answer with a stored copy
            // without revalidating.
            httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };

            IServiceResponse serviceResponse = null;
            try
            {
                // Only the URI of the prepared request is used, so this always sends GET, without
                // the stored body or any headers added through Headers or ContentType.
                var webResponse = await httpClient.GetAsync(this.webRequest.RequestUri.AbsoluteUri);
                // GetAsync returns error statuses instead of throwing, so 4xx and 5xx responses
                // also reach the body-reading steps below with their real status code.
                if (webResponse.StatusCode == HttpStatusCode.Moved || webResponse.StatusCode == HttpStatusCode.Found)
                {
                    if (this.redirectionCounter < this.redirectLimit)
                    {
                        this.redirectionCounter++;
                        // Location is a Uri here; if the header is missing, ToString throws and
                        // the outer catch-all reports BadRequest.
                        var location = webResponse.Headers.Location.ToString();
                        this.logger.WarnFormat("EGID service is reporting status code: {0} - redirected to - {1}",
                            webResponse.StatusCode, location);

                        this.webRequest = this.CreateWebRequest(location, this.method, this.data, this.timeOut);
                        // The request rebuilt from the Location header is sent through this
                        // method again and its response is returned.
                        serviceResponse = await this.ExecuteRequestAsync2();
                        return serviceResponse;
                    }
                }
                if (webResponse.StatusCode == HttpStatusCode.NotModified)
                {
                    // Converting the headers keeps the same WebHeaderCollection shape that
                    // ExecuteRequestAsync returns.
                    serviceResponse = new ServiceResponse(this.ConvertToWebHeaders(webResponse.Headers), null, webResponse.StatusCode);
                    return serviceResponse;
                }

                var responseString = string.Empty;
                try
                {
                    var httpContent = webResponse.Content;
                    var etagFromHeader = string.Empty;
                    var md5Str = string.Empty;
                    // The regex removes every double quote, because Tag keeps the quotes of the
                    // entity tag; for example, "\"5d41\"" becomes 5d41.
                    var rx = new System.Text.RegularExpressions.Regex("\"");

                    // Without an ETag header, ETag is null and this line throws. The inner catch
                    // then leaves the body empty while the status code is still returned.
                    etagFromHeader = webResponse.Headers.ETag.Tag;
                    etagFromHeader = rx.Replace(etagFromHeader, string.Empty);
                    using (var responseStream = await httpContent.ReadAsStreamAsync())
                    {
                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        {
                            // The hash covers the raw bytes as received, before gunzipping, so the
                            // ETag must be the MD5 of the compressed payload.
                            var hashBytes = md5.ComputeHash(responseStream);
                            // ComputeHash reads the stream to its end; rewinding to zero lets the
                            // gzip reader start again from the first byte.
                            responseStream.Position = 0;
                            // BitConverter gives text like "0A-FF-…"; dropping the dashes and
                            // lowering the case gives "0aff…", the 32-character form that is
                            // compared with the ETag.
                            md5Str = BitConverter.ToString(hashBytes).Replace("-", string.Empty).ToLowerInvariant();
                        }

                        // The comparison is ordinal and case-sensitive, so an upper-case ETag does
                        // not match. A mismatch throws into the inner catch, which leaves the body
                        // empty but keeps the status.
                        if (!etagFromHeader.Equals(md5Str))
                        {
                            throw new Exception("corrupted data");
                        }

                        // leaveOpen is true, so the enclosing using disposes the response stream.
                        // A body that is not gzip data throws here and ends as an empty body.
                        using (var gzipStream = new GZipStream(responseStream, CompressionMode.Decompress, true))
                        {
                            using (var reader = new StreamReader(gzipStream))
                            {
                                responseString = await reader.ReadToEndAsync();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A missing ETag, a hash mismatch and a decompression failure all land here
                    // and are only logged.
                    this.logger.Error("Error reading response stream", ex);
                }

                serviceResponse = new ServiceResponse(this.ConvertToWebHeaders(webResponse.Headers), responseString, webResponse.StatusCode);
            }
            catch (WebException ex)
            {
                try
                {
                    var response = (HttpWebResponse)ex.Response;
                    if (response.StatusCode == HttpStatusCode.Moved || response.StatusCode == HttpStatusCode.Found)
                    {
                        if (this.redirectionCounter < this.redirectLimit)
                        {
                            this.redirectionCounter++;
                            var location = response.Headers[HttpResponseHeader.Location];
                            this.logger.WarnFormat(
                                "EGID service is reporting status code: {0} - redirected to - {1}",
                                response.StatusCode, location);

                            this.webRequest = this.CreateWebRequest(location, this.method, this.data, this.timeOut);
                            serviceResponse = await this.ExecuteRequestAsync();
                            return serviceResponse;
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        serviceResponse = new ServiceResponse(response.Headers, string.Empty, response.StatusCode);
                        return serviceResponse;
                    }
                    else
                    {
                        this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", ex.Message);
                        var responseString = string.Empty;
                        try
                        {
                            var exceptionDataStream = response.GetResponseStream();
                            if (exceptionDataStream != null)
                            {
                                using (var reader = new StreamReader(exceptionDataStream))
                                {
                                    responseString = await reader.ReadToEndAsync();
                                }
                                if (!string.IsNullOrEmpty(responseString))
                                {
                                    this.logger.ErrorFormat("Response: {0}", responseString);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignored
                        }

                        serviceResponse = new ServiceResponse(null, responseString, HttpStatusCode.BadRequest);
                    }
                }
                catch (Exception exc)
                {
                    this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", exc.Message);
                    serviceResponse = new ServiceResponse(null, string.Empty, HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                this.logger.ErrorFormat("Service throwing exception {0} - when making a webrequest", ex.Message);
                serviceResponse = new ServiceResponse(null, string.Empty, HttpStatusCode.BadRequest);
            }
            finally
            {
                httpClient.Dispose();
            }

            return serviceResponse;
        }

        /// <summary>
        /// Builds a webrequest based on the inputs.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="httpMethod">The httpMethod.</param>
        /// <param name="requestData">The requestData.</param>
        /// <param name="requestTimeOut">The requestTimeOut.</param>
        /// <returns>The <see cref="HttpWebRequest"/>.</returns>
        private HttpWebRequest CreateWebRequest(string endpoint, HttpMethod httpMethod, string requestData, int requestTimeOut)
        {
            // WebRequest.Create chooses the request type by URI scheme; the cast only succeeds for
            // http and https endpoints.
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            // The enum names match HTTP verbs, so ToString yields the verb text; for example,
            // HttpMethod.PATCH becomes "PATCH".
            request.Method = httpMethod.ToString();
            request.Timeout = this.timeOut;

            if (!string.IsNullOrEmpty(requestData))
            {
                var postDataByteArray = Encoding.UTF8.GetBytes(requestData);
                // ContentLength counts UTF-8 bytes, not characters, so a body "é" declares 2;
                // ExecuteRequestAsync must write exactly that many bytes.
                request.ContentLength = postDataByteArray.Length;
            }

            request.Timeout = requestTimeOut;
            return request;
        }

        private WebHeaderCollection ConvertToWebHeaders(HttpResponseHeaders Headers)
        {
            // Copies each response header into a WebHeaderCollection, keeping one value per
            // header.
            var whc = new WebHeaderCollection();

            foreach (var keyvaluePair in Headers)
            {
                var key = keyvaluePair.Key;
                var value = string.Empty;
                if (keyvaluePair.Value != null)
                {
                    // Values that do not come as a non-empty string array map to an empty string;
                    // for a header with values "a" and "b", only "a" is copied.
                    var stringValue = keyvaluePair.Value as string[];
                    if (stringValue != null && stringValue.Length > 0)
                    {
                        value = stringValue[0];
                    }
                }

                whc.Add(key, value);
            }

            return whc;
        }
    }
}
