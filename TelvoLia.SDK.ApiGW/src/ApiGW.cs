/*
 * Wraps an HTTP API behind typed async calls. Most endpoint methods build a URI from the server
 * URL, a version segment and a query string, read the current access token and timeout from the
 * injected selectors, and hand off to a few generic GET, POST, PUT, PATCH and DELETE helpers. The
 * helpers get a client and headers from the injected factory, log the request with its TraceID and
 * a masked token, send it, and pass the response to extension methods that check the status (given
 * the token refresh callbacks) and deserialize the body. Some calls go through
 * RunWithRetryExcluding or come back as LanguageExt TryAsync values, and many results are checked
 * by validators found once by reflection, which only log problems.
 */
using FluentValidation;
using FluentValidation.Results;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using TelvoLia.SDK.DTO.Analytics;
using TelvoLia.SDK.DTO.Auth;
using TelvoLia.SDK.DTO.Dashboards;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Forms;
using TelvoLia.SDK.DTO.Settings;
using TelvoLia.SDK.DTO.SharedResources;
using TelvoLia.SDK.DTO.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.ApiGW;
using static LanguageExt.Prelude;
using static TelvoLia.Common.Extensions.HttpRequestExtensions;
using static TelvoLia.Common.Extensions.TaskExtensions;
using ApiEndpoints = TelvoLia.SDK.ApiGW.Endpoints;
using Tasks = TelvoLia.SDK.DTO.Tasks;

namespace TelvoLia.SDK.ApiGW
{
    /// <summary>
    /// Per-call inputs come from the injected delegates rather than stored values, so a token or
    /// timeout change reaches the next request without rebuilding this object. The message handler
    /// given to the constructor is disposed together with this object.
    /// </summary>
    public class ApiGW : IDisposable, IApiGW
    {
        /// <summary>
        /// Built once by a static initializer the first time the class is used; an exception inside
        /// CreateValidators surfaces as a TypeInitializationException, and the class then cannot be
        /// used at all.
        /// </summary>
        private static readonly IDictionary<Type, IValidator> _validators = CreateValidators();
        /// <summary>
        /// Fixed version segments for endpoints that must stay on one version whatever _apiVersion
        /// holds; a few other calls pass the literal 2 instead.
        /// </summary>
        private const string V3 = "3";
        private const string V6 = "6";

        /// <summary>
        /// Default version segment placed into most endpoint URIs by FormatEndpointUri.
        /// </summary>
        private readonly string _apiVersion;
        private readonly string _serverUrl;
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly HttpMessageHandler _httpMessageHandler;
        private readonly bool _isLogBody;
        /// <summary>
        /// Invoked once per call, so the timeout, in milliseconds where SetTimeout uses it, can
        /// change between requests. None of the four delegates is null-checked; a null one throws
        /// NullReferenceException when a call first reaches it.
        /// </summary>
        private readonly Func<int> _timeoutSelector;
        private readonly Func<string> _accessTokenSelector;
        /// <summary>
        /// The refresh function and the failure callback are never invoked here; they are only
        /// handed to ThrowIfStatusCodeIsUnsuccessfull and GetResponseContent together with the
        /// client.
        /// </summary>
        private readonly Func<Task<string>> _refreshTokenFunc;
        private readonly Action _onUnsuccessfulTokenRefresh;
        /// <summary>
        /// Source of every HttpClient, of the per-request headers including the TraceID that each
        /// helper reads back, and of the device id used for GA4 events.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        public ApiGW(string apiVersion , string serverUrl, HttpMessageHandler httpMessageHandler, IHttpClientFactory httpClientFactory,
            bool isLogBody, Func<int> timeoutSelector, Func<string> accessTokenSelector, Func<Task<string>> refreshTokenFunc, Action onUnsuccessfulTokenRefresh)
        {
            // IsNullOrEmpty rejects null and "" but lets a whitespace-only version or URL through;
            // both errors are reported as ArgumentNullException.
            if (string.IsNullOrEmpty(apiVersion))
                throw new ArgumentNullException(nameof(apiVersion));

            _apiVersion = apiVersion;

            if (string.IsNullOrEmpty(serverUrl))
                throw new ArgumentNullException(nameof(serverUrl));

            _serverUrl = serverUrl;
            _isLogBody = isLogBody;
            _timeoutSelector = timeoutSelector;
            _accessTokenSelector = accessTokenSelector;
            _refreshTokenFunc = refreshTokenFunc;
            _onUnsuccessfulTokenRefresh = onUnsuccessfulTokenRefresh;
            // A null handler or factory is rejected here, but the four delegates are stored
            // unchecked.
            _httpMessageHandler = httpMessageHandler ?? throw new ArgumentNullException(nameof(httpMessageHandler));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            // Only an HttpClientHandler gets this callback; any other handler type keeps its own
            // certificate handling. The callback accepts a server certificate only when the policy
            // check reports no errors, so a name mismatch, a chain error or a missing certificate
            // fails the TLS handshake.
            if (_httpMessageHandler is HttpClientHandler clientHandler)
            {
                clientHandler.ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                };
            }
            // Shared by every JSON body that does not pass its own settings: property names become
            // camelCase and null properties are left out, so a DTO with null fields sends only its
            // non-null fields. DateParseHandling.None keeps date-like strings as plain strings
            // when JSON is read without a target type.
            _jsonSerializerSettings = new JsonSerializerSettings() {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
                DateParseHandling = DateParseHandling.None
            };
            // The converter uses the same pattern for DateTime and DateTimeOffset members, with no
            // fractional seconds, so sub-second parts are dropped on write; K adds the offset or Z
            // depending on the value's kind.
            var dateFormatter = new IsoDateTimeConverter()
            {
                DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK"
            };
            _jsonSerializerSettings.Converters.Add(dateFormatter);
        }

        public string ServerUrl => _serverUrl;

        /// <summary>
        /// Disposes the handler handed to the constructor, which this object therefore owns.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }


        /// <summary>
        /// Relies on request having been built; the helpers assign it before sending, which is
        /// where a TimeoutException comes from.
        /// </summary>
        private static void LogTimeoutException(ILogger logger, HttpRequestMessage request)
        {
            logger.Error($"TimeoutException occurred. Url: {request.RequestUri}, Method: {request.Method.Method}");
        }

        /// <summary>
        /// Binary download entry point. Each attempt runs GetAsyncInternal from scratch through
        /// RunWithRetryExcluding, with OperationCanceledException given as the excluded type. The
        /// default timeout of 1200000 ms is 20 minutes.
        /// </summary>
        public async Task<IDownloadResult> GetAsync(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMethod = false, Action<int> portionDownloaded = null, string mimetypeByExtension = null)
            => await TelvoLia.Common.Extensions.TaskExtensions.RunWithRetryExcluding(() => GetAsyncInternal(logger, uri, authToken, cancellationToken, timeout, legacyAuthMethod, portionDownloaded, mimetypeByExtension),
                [typeof(OperationCanceledException)], logger);

        /// <summary>
        /// Returns the body as a byte array together with its media type, content disposition and
        /// status code. A non-null portionDownloaded switches to streaming with progress reports
        /// from 0 to 100; otherwise the body is buffered whole.
        /// </summary>
        public async Task<IDownloadResult> GetAsyncInternal(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMethod = false, Action<int> portionDownloaded = null, string mimetypeByExtension = null)
        {
            // This Uri is parsed outside the try, so a relative or malformed uri throws
            // UriFormatException before any logging or request is made.
            var uriHasQuery = !new Uri(uri).Query.IsNullOrEmpty();
            // Legacy mode puts the token into the query string instead of a header: a uri without
            // a query gets "?" before the oauth_token parameter, and one that already has "?a=1"
            // gets "&". Outside legacy mode nothing is appended.
            var queryString = !legacyAuthMethod ? string.Empty : (uriHasQuery ? '&' : '?') +
                QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "oauth_token", authToken), false);

            HttpRequestMessage request = null;

            try
            {
                // ResponseHeadersRead lets SendAsync return as soon as headers arrive, so the body
                // can be read in pieces and reported; ResponseContentRead buffers the whole body
                // first.
                var completionOption = portionDownloaded is null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead;
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout, legacyAuthMethod);

                // This path reads the TraceID from the client's default headers; First throws
                // InvalidOperationException if the factory did not add one, and the general catch
                // logs and rethrows it.
                var traceId = client.DefaultRequestHeaders.First(t => t.Key == "TraceID");
                // The logged uri lacks the legacy oauth_token suffix, which is only added to the
                // request URI below.
                LogRequest(logger, traceId.Value.First(), authToken, uri);

                request = new HttpRequestMessage {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(uri + queryString),
                };

                // Adds headers and timeout to the request; the token and legacy flag given here
                // must match those given to CreateHttpClient.
                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken, legacyAuthMethod);
                var response = await client.SendAsync(request, completionOption, cancellationToken);
                // Throws for a non-success status before any body is read; the client and refresh
                // callbacks are passed so the extension can react to an authorization failure.
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);
                HttpContentHeaders headers = response.Content.Headers;

                int progress = 0;
                int offset = 0;
                int lastNotifiedProgress = 0;

                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    // -1 marks an unknown length. ContentLength is used when the server sent it;
                    // otherwise stream.Length is tried, and a stream that cannot report its length
                    // throws NotSupportedException and leaves -1.
                    int length = -1;
                    try
                    {
                        length = (int)(headers.ContentLength ?? stream.Length);
                    }
                    catch (NotSupportedException)
                    {
                        // got unable to request content length for Stream 'MonoTouch.Foundation.NSInputStreamWrapper'
                    }

                    // Unknown length: the whole body is read at once and a single 100 is reported,
                    // since no intermediate percentage can be computed.
                    if (length < 0)
                    {
                        var allData = await response.Content.ReadAsByteArrayAsync();
                        portionDownloaded?.Invoke(100);

                        // Without a Content-Type header the caller's mimetypeByExtension is used
                        // and the disposition becomes an empty string.
                        return headers.ContentType != null
                            ? new DownloadResult(headers.ContentType.MediaType, headers.ContentDisposition?.ToString(), allData, (int)response.StatusCode, false)
                            : new DownloadResult(mimetypeByExtension, string.Empty, allData, (int)response.StatusCode, false);
                    }

                    // The known length sizes both the result array and the read buffer. For 9000
                    // bytes the buffer is 3000; lengths of 3 or less read in one buffer of that
                    // size; a length of 0 gives a zero-size read that returns 0 at once and an
                    // empty result.
                    var data = new byte[length];
                    var readBufferSize = length > 3 ? length / 3 : length;
                    var buffer = new byte[readBufferSize];
                    while (true)
                    {
                        // A read can return fewer bytes than asked, so the loop copies whatever
                        // arrived at the running offset and stops only when the stream reports 0.
                        // Cancellation is passed to each read.
                        var count = await stream.ReadAsync(buffer, 0, readBufferSize, cancellationToken);
                        if (count == 0)
                            break;

                        System.Array.Copy(buffer, 0, data, offset, count);
                        offset += count;
                        // Percentage of the known length, truncated: 2999 of 9000 bytes gives 33.
                        progress = (int)((double)offset / length * 100);

                        // Only whole tens that differ from the last report are sent. With 9000
                        // bytes read as 3000, 6000 and 9000 the values are 33, 66 and 100, so only
                        // 100 is reported; smaller reads give 10, 20 and so on.
                        if (lastNotifiedProgress != progress && progress % 10 == 0)
                        {
                            lastNotifiedProgress = progress;
                            portionDownloaded?.Invoke(progress);
                        }
                    }

                    return headers.ContentType != null
                        ? new DownloadResult(headers.ContentType.MediaType, headers.ContentDisposition?.ToString(), data, (int)response.StatusCode, false)
                        : new DownloadResult(mimetypeByExtension, string.Empty, data, (int)response.StatusCode, false);
                }
            }
            catch (TimeoutException)
            {
                // Timeouts and other exceptions are logged separately and then rethrown unchanged,
                // so the retry wrapper and the caller still see the original exception.
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName} => {Url}: {Message}", nameof(GetAsync), uri, e.Message);

                throw;
            }
        }

        /// <summary>
        /// Typed GET: the same retry wrapper as the download overload around
        /// GetAsyncInternal&lt;TResult&gt;, so each attempt builds a fresh client and request.
        /// </summary>
        public async Task<TResult> GetAsync<TResult>(ILogger logger, string uri, string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMethod = false)
            => await TelvoLia.Common.Extensions.TaskExtensions.RunWithRetryExcluding(() => GetAsyncInternal<TResult>(logger, uri, authToken, cancellationToken, timeout, legacyAuthMethod),
                [typeof(OperationCanceledException)], logger);


        public async Task<TResult> GetAsyncInternal<TResult>(ILogger logger, string uri, string authToken,
            CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMethod = false)
        {
            HttpRequestMessage request = null;
            try
            {
                // A new client is requested from the factory on every call; the factory receives
                // the handler, token, timeout and legacy flag.
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout, legacyAuthMethod);

                request = new HttpRequestMessage {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(uri)
                };
                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken, legacyAuthMethod);

                // Unlike the download path, the TraceID is read from the request after
                // AddHeadersAndTimeoutToRequest, so it must be among the headers that call adds.
                var traceId = request.Headers.First(t => t.Key == "TraceID");
                LogRequest(logger, traceId.Value.First(), authToken, uri);

                // SendAsync is not awaited here; GetResponseContent receives the pending task and
                // awaits it, so a TimeoutException or other send failure still surfaces inside
                // this try.
                var response = client.SendAsync(request, cancellationToken);
                // Only this GET path passes the shared serializer settings to GetResponseContent;
                // the POST paths leave that argument out.
                return await response.GetResponseContent<TResult>(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh, logger, _isLogBody, _jsonSerializerSettings);
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(GetAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Sends through PostAsync&lt;TRequest&gt;, which has already thrown for a non-success
        /// status, then gives the response task to GetResponseContent together with a second client
        /// created only for that call. Any failure is logged once more here before rethrowing, so a
        /// failed POST can be logged twice.
        /// </summary>
        public async Task<TResult> PostAsync<TRequest, TResult>(ILogger logger, string uri, string authToken, TRequest requestModel, CancellationToken cancellationToken,
            int timeout = 1200000)
        {
            try
            {
                return await this.PostAsync(logger, uri, authToken, requestModel, cancellationToken, timeout)
                    .GetResponseContent<TResult>(_httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout), _refreshTokenFunc, _onUnsuccessfulTokenRefresh, logger, _isLogBody);
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PostAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Same chain as PostAsync&lt;TRequest, TResult&gt; but wrapped in Try and converted to
        /// TryAsync, so failures end up in the TryAsync's failure state instead of being thrown to
        /// the caller. Arguments such as the token are fixed when this method is called.
        /// </summary>
        public TryAsync<TResult> TryPostAsync<TRequest, TResult>(
            ILogger logger, string uri, string authToken, TRequest requestModel, CancellationToken cancellationToken,
            int timeout = 1200000) =>
            Try(() => this.PostAsync(logger, uri, authToken, requestModel, cancellationToken, timeout)
                    .GetResponseContent<TResult>(_httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout), _refreshTokenFunc, _onUnsuccessfulTokenRefresh, logger, _isLogBody))
                .ToAsync();

        /// <summary>
        /// Goes through GetAsync&lt;TResult&gt; and so keeps its retry wrapper; only the final
        /// outcome, success or failure, is captured in the TryAsync. No legacy auth option is
        /// offered here.
        /// </summary>
        public TryAsync<TResult> TryGetAsync<TResult>(
            ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 1200000) =>
            Try(() => GetAsync<TResult>(logger, uri, authToken, cancellationToken, timeout))
                .ToAsync();



        /// <summary>
        /// Serializes requestModel with the shared settings, posts it and returns the raw response
        /// after the status check. The response is not disposed here, so the caller owns it.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel, CancellationToken cancellationToken,
            int timeout = 1200000)
        {
            HttpRequestMessage request = null;

            try
            {
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout);

                request = new HttpRequestMessage(HttpMethod.Post, uri);
                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken);
                request.Content = CreateJsonContent(requestModel);

                var traceId = request.Headers.First(t => t.Key == "TraceID");
                // The model object is passed for logging, so with body logging on it is written at
                // Debug level, destructured.
                LogRequest(logger, traceId.Value.First(), authToken, HttpMethod.Post, uri, requestModel);
                var response = await client.SendAsync(request, cancellationToken);
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);
                return response;
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PostAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Same steps as PostAsync&lt;TRequest&gt; with the PUT method; the response is returned
        /// undisposed after the status check.
        /// </summary>
        public async Task<HttpResponseMessage> PutAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel, CancellationToken cancellationToken,
            int timeout = 1200000)
        {
            HttpRequestMessage request = null;

            try
            {
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout);

                request = new HttpRequestMessage(HttpMethod.Put, uri);
                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken);
                request.Content = CreateJsonContent(requestModel);

                var traceId = request.Headers.First(t => t.Key == "TraceID");
                LogRequest(logger, traceId.Value.First(), authToken, HttpMethod.Put, uri, requestModel);
                var response = await client.SendAsync(request, cancellationToken);
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);

                return response;
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PutAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Differs from the other helpers: it does not call AddHeadersAndTimeoutToRequest, reads
        /// the TraceID from the client's default headers, sets only a per-request timeout, and lets
        /// callers pass serializer settings, falling back to the shared ones when settings is null.
        /// </summary>
        public async Task<HttpResponseMessage> PatchAsync<TRequest>(ILogger logger, string uri, string authToken, TRequest requestModel, CancellationToken cancellationToken,
            int timeout = 1200000, JsonSerializerSettings settings = null)
        {
            HttpRequestMessage request = null;

            try
            {
                // The PATCH method is built from its name rather than taken from a predefined
                // HttpMethod.
                var method = new HttpMethod("PATCH");
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout);

                var traceId = client.DefaultRequestHeaders.First(t => t.Key == "TraceID");
                LogRequest(logger, traceId.Value.First(), authToken, method, uri, requestModel);

                request = new HttpRequestMessage(method, uri) {
                    Content = CreateJsonContent(requestModel, settings)
                };

                // Interprets timeout as milliseconds: the default 1200000 becomes a 20-minute
                // limit on this request.
                request.SetTimeout(TimeSpan.FromMilliseconds(timeout));
                var response = await client.SendAsync(request, cancellationToken);
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);

                return response;
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PatchAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Posts caller-built content with no retry; PostAsyncWithRetryPolicy below runs the same
        /// internal method through RunWithRetryExcluding.
        /// </summary>
        public async Task<TResult> PostAsync<TResult>(ILogger logger, string uri, string authToken, HttpContent requestContent, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMode = false) => await PostAsyncInternal<TResult>(logger, uri, authToken, requestContent, cancellationToken, timeout, legacyAuthMode);
        public async Task<TResult> PostAsyncWithRetryPolicy<TResult>(ILogger logger, string uri, string authToken, HttpContent requestContent, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMode = false)
            => await TelvoLia.Common.Extensions.TaskExtensions.RunWithRetryExcluding(() => PostAsyncInternal<TResult>(logger, uri, authToken, requestContent, cancellationToken, timeout, legacyAuthMode),
                [typeof(OperationCanceledException)], logger);

        /// <summary>
        /// The content goes onto the request as is, with no serialization, so the caller decides
        /// its type and headers.
        /// </summary>
        public async Task<TResult> PostAsyncInternal<TResult>(ILogger logger, string uri, string authToken, HttpContent requestContent, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMode = false)
        {
            HttpRequestMessage request = null;

            try
            {
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout, legacyAuthMode);

                request = new HttpRequestMessage(HttpMethod.Post, uri);
                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken, legacyAuthMode);
                request.Content = requestContent;

                var traceId = request.Headers.First(t => t.Key == "TraceID");
                // The content object is given as the log body, so with body logging on only its
                // content type and length are logged, never its bytes.
                LogRequest(logger, traceId.Value.First(), authToken, HttpMethod.Post, uri, requestContent);
                var response = client.SendAsync(request, cancellationToken);
                return await response.GetResponseContent<TResult>(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh, logger, _isLogBody);
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PostAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Posts caller-built content and returns nothing; a non-success status throws. The body
        /// passed to LogRequest is null, so only method, URI, TraceID and masked token are logged.
        /// </summary>
        public async Task PostWithoutResponseAsync(ILogger logger, string uri, string authToken, HttpContent requestContent, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMode = false)
        {
            HttpRequestMessage request = null;

            try
            {
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout, legacyAuthMode);

                request = new HttpRequestMessage(HttpMethod.Post, uri);

                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken, legacyAuthMode);
                request.Content = requestContent;

                var traceId = request.Headers.First(t => t.Key == "TraceID");
                LogRequest(logger, traceId.Value.First(), authToken, HttpMethod.Post, uri, null);
                var response = await client.SendAsync(request, cancellationToken);
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(PostAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Sends DELETE with no body and returns the response undisposed after the status check.
        /// </summary>
        public async Task<HttpResponseMessage> DeleteAsync(ILogger logger, string uri, string authToken, CancellationToken cancellationToken,
            int timeout = 1200000, bool legacyAuthMode = false)
        {
            HttpRequestMessage request = null;

            try
            {
                var client = _httpClientFactory.CreateHttpClient(_httpMessageHandler, authToken, timeout, legacyAuthMode);

                request = new HttpRequestMessage(HttpMethod.Delete, uri);

                _httpClientFactory.AddHeadersAndTimeoutToRequest(request, timeout, authToken, legacyAuthMode);

                var traceId = request.Headers.First(t => t.Key == "TraceID");
                LogRequest(logger, traceId.Value.First(), authToken, HttpMethod.Delete, uri, null);
                var response = await client.SendAsync(request, cancellationToken);
                await response.ThrowIfStatusCodeIsUnsuccessfull(client, _refreshTokenFunc, _onUnsuccessfulTokenRefresh);
                return response;
            }
            catch (TimeoutException)
            {
                LogTimeoutException(logger, request);
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "An exception occured when executing {MethodName}: {Message}", nameof(DeleteAsync), e.Message);

                throw;
            }
        }

        /// <summary>
        /// Uses the literal version 2 instead of _apiVersion. With the shared settings, null fields
        /// of the ContactCTO are left out of the PATCH body.
        /// </summary>
        public async Task SetUserLanguageAsync(ILogger logger, string language, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Users.Me.FormatEndpointUri(_serverUrl, 2);
            await PatchAsync(logger, uri, _accessTokenSelector(), new ContactCTO(language), cancellationToken, _timeoutSelector());
        }

        /// <summary>
        /// The token argument is null, so the request carries no access token; the grant type
        /// "password" selects sign-in with credentials, and a null refreshToken field is dropped
        /// from the JSON.
        /// </summary>
        public async Task<SignInResponseDTO> SignInAsync(ILogger logger, long portalId, string username, string password, string refreshToken, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.Tokens.FormatEndpointUri(_serverUrl, _apiVersion);

            return await PostAsync<SignInRequestDTO, SignInResponseDTO>(logger, uri, null, new SignInRequestDTO(portalId, username, password, refreshToken, "password"), cancellationToken, timeout: _timeoutSelector());
        }

        /// <summary>
        /// Returns true whenever DeleteAsync completes; a failed sign-out throws rather than
        /// returning false.
        /// </summary>
        public async Task<bool> SignOutAsync(ILogger logger, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.Tokens.FormatEndpointUri(_serverUrl, _apiVersion);

            await DeleteAsync(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return true;
        }

        /// <summary>
        /// Same endpoint and body type as sign-in with grant type "refresh_token"; the null
        /// username and password are left out of the JSON because the shared settings ignore nulls.
        /// </summary>
        public async Task<SignInResponseDTO> RefreshTokenAsync(ILogger logger, long portalId, string refreshToken, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.Tokens.FormatEndpointUri(_serverUrl, _apiVersion);

            return await PostAsync<SignInRequestDTO, SignInResponseDTO>(logger, uri, null, new SignInRequestDTO(portalId, null, null, refreshToken, "refresh_token"), cancellationToken, timeout: _timeoutSelector());
        }

        /// <summary>
        /// Uses the caller's authToken rather than the selector, so it can run before a session
        /// exists. The result goes through ValidateResponseDto, which logs but never rejects.
        /// </summary>
        public async Task<AuthSettingsDTO> GetAuthSettingsAsync(ILogger logger, string authToken, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.Settings.FormatEndpointUri(_serverUrl, _apiVersion);

            var result = await GetAsync<AuthSettingsDTO>(logger, uri, authToken, cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<PortalAuthSettingsDTO> GetPortalAuthSettingsAsync(ILogger logger, long portalId, string authToken, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.PortalsSettings.FormatEndpointUri(_serverUrl, _apiVersion, portalId);

            return await GetAsync<PortalAuthSettingsDTO>(logger, uri, authToken, cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// Posts with the current access token and returns the raw response; a non-success status
        /// throws.
        /// </summary>
        public async Task<HttpResponseMessage> UpdatePasswordAsync(ILogger logger, string newPassword, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.PasswordsUpdater.FormatEndpointUri(_serverUrl, _apiVersion);

            return await PostAsync(logger, uri, _accessTokenSelector(), new UpdatePasswordRequestDTO(newPassword), cancellationToken, _timeoutSelector());
        }

        /// <summary>
        /// The token argument is an empty string here, whereas sign-in passes null; both mean the
        /// call is made without a session token.
        /// </summary>
        public async Task<HttpResponseMessage> RemindPasswordAsync(ILogger logger, long portalId, string username, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Auth.PasswordsRemider.FormatEndpointUri(_serverUrl, _apiVersion);

            return await PostAsync(logger, uri, string.Empty, new RemindPasswordRequestDTO(portalId, username), cancellationToken, _timeoutSelector());
        }

        public async Task<UserDTO> GetUserInfoAsync(ILogger logger, CancellationToken cancellationToken)
        {
            var uri = ApiEndpoints.Users.Me.FormatEndpointUri(_serverUrl, _apiVersion);

            // ForContext attaches a property named after this type's full name with the method
            // name as its value to the request's log events; validation logging below uses the
            // original logger.
            var result = await GetAsync<UserDTO>(logger.ForContext(this.GetType().ToString(), nameof(GetUserInfoAsync)), uri, _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<PortalSettingsDTO> GetUserPortalSettingsAsync(ILogger logger, string syncVersion, CancellationToken cancellationToken)
        {
            // The first parameter is always present. With syncVersion "7" the query is
            // "?excludeTabsAvailabilityCheckFor=FORMS,TASKS&syncVersion=7"; a null or empty
            // syncVersion leaves only the first parameter. The endpoint uses version 2.
            var queryString = "?excludeTabsAvailabilityCheckFor=FORMS,TASKS" + (string.IsNullOrEmpty(syncVersion) ? string.Empty : "&syncVersion=" + syncVersion);
            var uri = ApiEndpoints.Users.PortalSettings.FormatEndpointUri(_serverUrl, 2, queryString);

            var result = await GetAsync<PortalSettingsDTO>(logger.ForContext(this.GetType().ToString(), nameof(GetUserPortalSettingsAsync)), uri, _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<byte[]> GetPortalLogoAsync(ILogger logger, string logoUrl, CancellationToken cancellationToken)
        {
            try
            {
                // The logo path is appended directly to the server URL, no token is sent, and the
                // default 20-minute timeout is used instead of the selector.
                return await GetAsync<byte[]>(logger.ForContext(GetType().ToString(), nameof(GetPortalLogoAsync)), ServerUrl + logoUrl, null, cancellationToken, legacyAuthMethod: false);
            }
            catch (Exception)
            {
                // Any failure, including cancellation, becomes a null result, so callers must
                // treat null as "no logo".
                return null;
            }
        }

        public async Task UploadLogAsync(ILogger logger, string deviceId, string logFileName, byte[] fileData, string mimeType, CancellationToken cancellationToken)
        {
            // The log bytes go into a single form-data part named "file" inside a
            // MultipartContent, which has the multipart/mixed subtype by default; the part's
            // length is set from the byte array.
            var streamContent = new StreamContent(new MemoryStream(fileData));
            var contentDisposition = new ContentDispositionHeaderValue("form-data") {
                Name = "file",
                FileName = logFileName
            };

            streamContent.Headers.ContentDisposition = contentDisposition;
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            streamContent.Headers.ContentLength = fileData.Length;

            var requestContent = new MultipartContent() { streamContent };

            await PostWithoutResponseAsync(logger, ApiEndpoints.Logs.UploadLogs.FormatEndpointUri(_serverUrl, _apiVersion, deviceId),
                _accessTokenSelector(), requestContent, cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// Uploads one file as a single multipart part and returns the temporary file record, using
        /// the retry variant of the content POST.
        /// </summary>
        public async Task<TemporaryFileDTO> UploadResultsTemporaryFilesAsync(ILogger logger, long answerId, long questionId, string offlineRespondentId,
            string imageDrawing, string clientId, string fileName, byte[] fileData, string mimeType, CancellationToken cancellationToken)
        {
            var streamContent = new StreamContent(new MemoryStream(fileData));
            var contentDisposition = new ContentDispositionHeaderValue("form-data") {
                Name = "file",
                FileName =  Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName))
            };

            streamContent.Headers.ContentDisposition = contentDisposition;
            streamContent.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            streamContent.Headers.ContentLength = fileData.Length;

            var requestContent = new MultipartContent() { streamContent };
            // No timeout is passed, so the 20-minute default applies rather than the selector's
            // value.
            return await PostAsyncWithRetryPolicy<TemporaryFileDTO>(logger, ApiEndpoints.Temporary.TemporaryFiles.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), requestContent, cancellationToken, legacyAuthMode: false);
        }

        public async Task<ResourcesDTO> GetResourcesMetadataAsync(ILogger logger, string syncVersion, string authToken, CancellationToken cancellationToken)
        {
            // Built without the explicit flag that some other calls give to Build; the result is
            // passed straight to FormatEndpointUri.
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "syncVersion", syncVersion));

            var result = await GetAsync<ResourcesDTO>(logger, ApiEndpoints.Resources.SharedResources.FormatEndpointUri(_serverUrl, _apiVersion, queryString), authToken, cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        /// <summary>
        /// Posts the client's known models and receives those the server reports as modified; the
        /// result is validated, which only logs.
        /// </summary>
        public async Task<ModifiedModelsDTO> GetModifiedModelsAsync(
            ILogger logger, ClientModelsDTO requestDto, CancellationToken cancellationToken)
        {
            var result = await PostAsync<ClientModelsDTO, ModifiedModelsDTO>(logger, ApiEndpoints.Models.Modified.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), requestDto, cancellationToken, _timeoutSelector());

            return ValidateResponseDto(result, logger);
        }

        /// <summary>
        /// The token and timeout are read when this method is called, not when the returned
        /// TryAsync runs.
        /// </summary>
        public TryAsync<DataModelFilteredRowIdsDTO> GetModelFilteredRowIdsAsync(ILogger logger, long modelId, CancellationToken cancellationToken)
            => TryGetAsync<DataModelFilteredRowIdsDTO>(logger, ApiEndpoints.Models.Filtered.FormatEndpointUri(_serverUrl, _apiVersion, modelId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector());

        /// <summary>
        /// The view endpoints pin version V3 here, while the model counterpart uses _apiVersion.
        /// </summary>
        public TryAsync<DataModelFilteredRowIdsDTO> GetViewFilteredRowIdsAsync(ILogger logger, long viewId, CancellationToken cancellationToken)
            => TryGetAsync<DataModelFilteredRowIdsDTO>(logger, ApiEndpoints.Models.ViewFiltered.FormatEndpointUri(_serverUrl, V3, viewId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector());

        public async Task<DataModelColumnsDTO> GetModelColumnsAsync(ILogger logger, long modelId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<DataModelColumnsDTO>(logger, ApiEndpoints.Models.Columns.FormatEndpointUri(_serverUrl, _apiVersion, modelId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<DataModelColumnsDTO> GetViewColumnsAsync(ILogger logger, long viewId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<DataModelColumnsDTO>(logger, ApiEndpoints.Models.ViewColumns.FormatEndpointUri(_serverUrl, _apiVersion, viewId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        /// <summary>
        /// Deleted rows are requested relative to the given snapshot value, sent as the only query
        /// parameter.
        /// </summary>
        public async Task<DataModelDeletedRowsDTO> GetModelDeletedValuesAsync(ILogger logger, long modelId, long snapshot, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "snapshot", snapshot));

            return await GetAsync<DataModelDeletedRowsDTO>(logger, ApiEndpoints.Models.ValuesDeleted.FormatEndpointUri(_serverUrl, _apiVersion, modelId, queryString), _accessTokenSelector(),
                cancellationToken, _timeoutSelector(), false);
        }

        public async Task<DataModelDeletedRowsDTO> GetViewDeletedValuesAsync(ILogger logger, long viewId, long snapshot, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "snapshot", snapshot));

            return await GetAsync<DataModelDeletedRowsDTO>(logger, ApiEndpoints.Models.ViewValuesDeleted.FormatEndpointUri(_serverUrl, _apiVersion, viewId, queryString), _accessTokenSelector(),
                cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// One page of rows: parameters are added in the order limit, sinceId, snapshot. Unlike the
        /// other model reads, the result is not validated.
        /// </summary>
        public async Task<DataModelRowsDTO> GetModelValuesAsync(ILogger logger, long modelId, long snapshot, int limit, long sinceId, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit),
                "sinceId", sinceId), "snapshot", snapshot));
            var uri = ApiEndpoints.Models.Values.FormatEndpointUri(_serverUrl, _apiVersion, modelId, queryString);
            return await GetAsync<DataModelRowsDTO>(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// Posts the criteria and returns a TryAsync; failures are captured rather than thrown and
        /// the rows are not validated.
        /// </summary>
        public TryAsync<DataModelRowsDTO> GetFilteredModelValuesAsync(
            ILogger logger, DataModelCriteriaDTO dataModelCriteriaDTO, long modelId, CancellationToken cancellationToken) =>
            TryPostAsync<DataModelCriteriaDTO, DataModelRowsDTO>(logger, ApiEndpoints.Models.FilteredValues.FormatEndpointUri(_serverUrl, _apiVersion, modelId),
                _accessTokenSelector(), dataModelCriteriaDTO, cancellationToken, _timeoutSelector());


        public TryAsync<DataModelRowsDTO> GetFilteredViewValuesAsync(
            ILogger logger, DataModelCriteriaDTO dataModelCriteriaDTO, long viewId, CancellationToken cancellationToken) =>
            TryPostAsync<DataModelCriteriaDTO, DataModelRowsDTO>(logger, ApiEndpoints.Models.ViewFilteredValues.FormatEndpointUri(_serverUrl, V3, viewId), _accessTokenSelector(), dataModelCriteriaDTO, cancellationToken, _timeoutSelector());

        public async Task<DataModelRowsDTO> GetViewValuesAsync(
            ILogger logger, long viewId, long snapshot, int limit, long sinceId, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit),
                "sinceId", sinceId), "snapshot", snapshot));
            var uri = ApiEndpoints.Models.ViewValues.FormatEndpointUri(_serverUrl, _apiVersion, viewId, queryString);
            return await GetAsync<DataModelRowsDTO>(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// The boolean onlyOffline is added to the query as a parameter; the result is validated.
        /// </summary>
        public async Task<FormsDTO> GetFormsAsync(ILogger logger, bool onlyOffline, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "onlyOffline", onlyOffline));

            var result = await GetAsync<FormsDTO>(logger, ApiEndpoints.Forms.FormsMetadata.FormatEndpointUri(_serverUrl, _apiVersion, queryString), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public TryAsync<FormsModifiedDTO> GetFormsModifiedAsync(ILogger logger, ClientFormsDTO clientFormsDTO, CancellationToken cancellationToken)
        {
            var result = TryPostAsync<ClientFormsDTO, FormsModifiedDTO>(logger, ApiEndpoints.Forms.FormsModifiedMetadata.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), clientFormsDTO, cancellationToken, _timeoutSelector());

            // Map runs validation only on a successful result; a failure passes through untouched.
            return result.Map(dto => ValidateResponseDto(dto, logger));
        }

        public async Task<FormDTO> GetFormAsync(ILogger logger, long formId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<FormDTO>(logger, ApiEndpoints.Forms.FormMetadata.FormatEndpointUri(_serverUrl, _apiVersion, formId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        /// <summary>
        /// Response pages are fetched from the V6 endpoint using limit and offset paging.
        /// </summary>
        public async Task<ResponsesDTO> GetFormResponsesAsync(ILogger logger, long formId, int limit, int offset, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit), "offset", offset));

            var result = await GetAsync<ResponsesDTO>(logger, ApiEndpoints.Forms.FormResponses.FormatEndpointUri(_serverUrl, V6, formId, queryString), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        /// <summary>
        /// When the server supplied an attachments path it is joined as server URL + "/gw" + path,
        /// so "/x/files" gives ".../gw/x/files"; otherwise the standard endpoint for responseId is
        /// used.
        /// </summary>
        public async Task<ResponseFilesDTO> GetResponseFilesMetadataAsync(ILogger logger, long responseId, Option<string> attachmentsUrl, CancellationToken cancellationToken)
        {
            return await GetAsync<ResponseFilesDTO>(logger, attachmentsUrl.Match(url => _serverUrl + "/gw" + url,
                () => ApiEndpoints.Responses.FilesMetadata.FormatEndpointUri(_serverUrl, _apiVersion, responseId)), _accessTokenSelector(), cancellationToken,
                    _timeoutSelector(), false);
        }

        public async Task<ResponseIdDTO> GetResponseOnlineIdAsync(ILogger logger, string offlineId, CancellationToken cancellationToken)
        {
            // Build is called with true here, while several other calls use the default.
            var query = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "offlineResponseId", offlineId), true);
            return await GetAsync<ResponseIdDTO>(logger, ApiEndpoints.Responses.GetOnlineId.FormatEndpointUri(_serverUrl, _apiVersion, query),
            _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        public async Task<IDownloadResult> DownloadResponseFileAsync(ILogger logger, string responseId, int questionId, int answerId, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "questionId", questionId), "answerId", answerId));

            var uri = ApiEndpoints.Responses.File.FormatEndpointUri(_serverUrl, _apiVersion, responseId, queryString);

            // Uses the download overload without a progress callback, so the body is buffered and
            // DownloadResult carries the bytes and headers.
            return await GetAsync(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// The token and timeout are read once before the PUT to the V6 endpoint; the response is
        /// not kept.
        /// </summary>
        public async Task UpdateFormResponseAsync(ILogger logger, long onlineId, ClientResponseDTO requestModel, CancellationToken cancellationToken)
        {
            var authToken = _accessTokenSelector();
            var timeout = _timeoutSelector();

            await PutAsync(logger, ApiEndpoints.Responses.UpdateExisting.FormatEndpointUri(_serverUrl, V6, onlineId), authToken, requestModel, cancellationToken, timeout);
        }

        public async Task<Tasks.TaskDTO> GetTaskAsync(ILogger logger, long taskId, CancellationToken cancellationToken)
        {
            return ValidateResponseDto(await GetAsync<Tasks.TaskDTO>(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskId), _accessTokenSelector(), cancellationToken,
                _timeoutSelector(), false), logger);
        }

        /// <summary>
        /// The task's own Id selects the URI, so the DTO must carry the id of an existing task.
        /// </summary>
        public async Task UpdateTaskAsync(ILogger logger, Tasks.TaskDTO taskDTO, CancellationToken cancellationToken)
        {
            await PutAsync(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskDTO.Id), _accessTokenSelector(), taskDTO, cancellationToken, _timeoutSelector());
        }

        public async Task<Tasks.TaskDTO> CreateTaskAsync(ILogger logger, TaskCreateDTO taskDTO, long TaskDefinitionId, CancellationToken cancellationToken)
        {
            // An empty query string is passed so the shared endpoint template used for listing
            // tasks also serves creation.
            return await PostAsync<TaskCreateDTO, Tasks.TaskDTO>(logger, ApiEndpoints.TaskDefinitions.TasksDefinitionTasks.FormatEndpointUri(_serverUrl, _apiVersion, TaskDefinitionId, string.Empty),
                _accessTokenSelector(), taskDTO, cancellationToken, _timeoutSelector());
        }

        /// <summary>
        /// Uses the shared settings, so null properties of the DTO are omitted and only the
        /// non-null ones are sent as the patch.
        /// </summary>
        public async Task PartialUpdateTaskAsync(ILogger logger, long taskId, Tasks.TaskDTO taskPartialUpdateDTO, CancellationToken cancellationToken)
        {
            await PatchAsync<Tasks.TaskDTO>(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskId), _accessTokenSelector(), taskPartialUpdateDTO, cancellationToken, _timeoutSelector());
        }

        /// <summary>
        /// Custom settings include nulls, so the null in UnassignTaskDTO is written as an explicit
        /// JSON null; with the shared settings the field would be dropped and the patch would
        /// change nothing. These settings also lack the shared date converter.
        /// </summary>
        public async Task UnassignTaskAsync(ILogger logger, long taskId, CancellationToken cancellationToken)
        {
            await PatchAsync<UnassignTaskDTO>(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskId), _accessTokenSelector(), new UnassignTaskDTO(null), cancellationToken,
                    _timeoutSelector(), new JsonSerializerSettings {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Include
                    });
        }

        public async Task<TaskDefinitionsDTO> GetTaskDefinitionsAsync(ILogger logger, int limit, int offset, bool includeFormsMetadata, CancellationToken cancellationToken)
        {
            // limit and offset always appear; the include parameter is added only when form
            // metadata is wanted.
            var parameters = QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit), "offset", offset);

            if (includeFormsMetadata)
            {
                // The return value is not kept, so this relies on AddParameter adding to the
                // parameters collection it is given.
                QueryStringBuilder.AddParameter(parameters, "include", "taskDefinitions.form");
            }

            var queryString = QueryStringBuilder.Build(parameters, true);

            var result = await GetAsync<TaskDefinitionsDTO>(logger, ApiEndpoints.TaskDefinitions.AllTasksDefinitions.FormatEndpointUri(_serverUrl, _apiVersion, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<TaskDefinitionDTO> GetTaskDefinitionAsync(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<TaskDefinitionDTO>(logger, ApiEndpoints.TaskDefinitions.TasksDefinition.FormatEndpointUri(_serverUrl, _apiVersion, taskDefinitionId),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<TasksDTO> GetTasksAsync(ILogger logger, long taskDefinitionId, bool excludeClosed, int limit, int offset, CancellationToken cancellationToken)
        {
            // Parameters are excludeClosed, limit, offset and a fixed sort on UPDATED_DATE
            // descending, so pages come back most recently updated first.
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "excludeClosed", excludeClosed), "limit", limit), "offset", offset), "sort", "UPDATED_DATE:desc"), true);

            var result = await GetAsync<TasksDTO>(logger, ApiEndpoints.TaskDefinitions.TasksDefinitionTasks.FormatEndpointUri(_serverUrl, _apiVersion, taskDefinitionId, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<Option<long>> GetTaskOnlineId(ILogger logger, string taskOfflineId, CancellationToken cancellationToken)
        {
            // The offline id is placed in the URI; HeadOrNone takes the first returned task, and
            // an empty list gives None.
            var task = (await GetAsync<TasksDTO>(logger, ApiEndpoints.Tasks.TasksByOfflineIds.FormatEndpointUri(_serverUrl, _apiVersion, taskOfflineId),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false)).Tasks.HeadOrNone();

            return task.Match(task => Some(task.Id), () => None);
        }

        /// <summary>
        /// The contact manager methods mirror the model methods but use the ContactManager
        /// endpoints; here the value reads return TryAsync and skip validation.
        /// </summary>
        public async Task<ModifiedModelsDTO> GetModifiedContactManagersAsync(ILogger logger, ClientModelsDTO requestDto, CancellationToken cancellationToken)
        {
            var result = await PostAsync<ClientModelsDTO, ModifiedModelsDTO>(logger, ApiEndpoints.ContactManager.Modified.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), requestDto, cancellationToken, _timeoutSelector());

            return ValidateResponseDto(result, logger);
        }

        public async Task<DataModelColumnsDTO> GetContactManagerColumnsAsync(ILogger logger, long modelId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<DataModelColumnsDTO>(logger, ApiEndpoints.ContactManager.Columns.FormatEndpointUri(_serverUrl, _apiVersion, modelId),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<DataModelColumnsDTO> GetContactManagerViewColumnsAsync(ILogger logger, long viewId, CancellationToken cancellationToken)
        {
            var result = await GetAsync<DataModelColumnsDTO>(logger, ApiEndpoints.ContactManager.ViewColumns.FormatEndpointUri(_serverUrl, _apiVersion, viewId),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

            return ValidateResponseDto(result, logger);
        }

        public async Task<DataModelDeletedRowsDTO> GetContactManagerDeletedValuesAsync(ILogger logger, long modelId, long snapshot, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "snapshot", snapshot));

            return await GetAsync<DataModelDeletedRowsDTO>(logger, ApiEndpoints.ContactManager.ValuesDeleted.FormatEndpointUri(_serverUrl, _apiVersion, modelId, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        public async Task<DataModelDeletedRowsDTO> GetContactManagerViewDeletedValuesAsync(ILogger logger, long viewId, long snapshot, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "snapshot", snapshot));

            return await GetAsync<DataModelDeletedRowsDTO>(logger, ApiEndpoints.ContactManager.ViewValuesDeleted.FormatEndpointUri(_serverUrl, _apiVersion, viewId, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        /// <summary>
        /// Same paging parameters and order as GetModelValuesAsync; failures are captured in the
        /// TryAsync.
        /// </summary>
        public TryAsync<DataModelRowsDTO> GetContactManagerValuesAsync(ILogger logger, long modelId, long snapshot, int limit, long sinceId, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit),
                "sinceId", sinceId), "snapshot", snapshot));
            var uri = ApiEndpoints.ContactManager.Values.FormatEndpointUri(_serverUrl, _apiVersion, modelId, queryString);
            return TryGetAsync<DataModelRowsDTO>(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector());
        }

        public TryAsync<DataModelRowsDTO> GetContactManagerViewValuesAsync(ILogger logger, long viewId, long snapshot, int limit, long sinceId, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit),
                "sinceId", sinceId), "snapshot", snapshot));
            var uri = ApiEndpoints.ContactManager.ViewValues.FormatEndpointUri(_serverUrl, _apiVersion, viewId, queryString);
            return TryGetAsync<DataModelRowsDTO>(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector());
        }

        /// <summary>
        /// Returns the raw DELETE response, already checked for a non-success status, so the caller
        /// only has to dispose it.
        /// </summary>
        public async Task<HttpResponseMessage> DeleteFormResponseAsync(ILogger logger, long formId, long responseId, CancellationToken cancellationToken)
        {
            return await DeleteAsync(logger, ApiEndpoints.Responses.Delete.FormatEndpointUri(_serverUrl, _apiVersion, responseId), _accessTokenSelector(), cancellationToken, _timeoutSelector(),
                false);
        }

        public async Task<ResultsDTO> GetFormResponseResultsAsync(ILogger logger, long responseId, Option<string> resultsUrl, CancellationToken cancellationToken)
        {
            // limit is int.MaxValue, 2147483647, so all results should come back in one page; the
            // same query is appended to a server-supplied path or to the standard endpoint.
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", int.MaxValue));

            return await GetAsync<ResultsDTO>(logger, resultsUrl.Match(url => _serverUrl + "/gw" + url + queryString,
                () => ApiEndpoints.Responses.Results.FormatEndpointUri(_serverUrl, _apiVersion, responseId, queryString)), _accessTokenSelector(), cancellationToken,
                    _timeoutSelector(), false);
        }

        /// <summary>
        /// Same request as GetFormResponseResultsAsync, but asks GetResponseContent for a string
        /// result instead of a ResultsDTO.
        /// </summary>
        public async Task<string> GetFormResponseResultsAsStringAsync(ILogger logger, long responseId, Option<string> resultsUrl, CancellationToken cancellationToken)
        {
            var queryString = QueryStringBuilder.Build(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", int.MaxValue));

            return await GetAsync<string>(logger, resultsUrl.Match(url => _serverUrl + "/gw" + url + queryString,
                () => ApiEndpoints.Responses.Results.FormatEndpointUri(_serverUrl, _apiVersion, responseId, queryString)), _accessTokenSelector(), cancellationToken,
                    _timeoutSelector(), false);
        }

        /// <summary>
        /// Posts a new response to the V6 form responses endpoint with an empty query and returns
        /// the id assigned by the server.
        /// </summary>
        public async Task<ResponseIdDTO> UploadFormResultsAsync(ILogger logger, long formId, ClientResponseDTO requestModel, CancellationToken cancellationToken)
        {
            var authToken = _accessTokenSelector();
            var timeout = _timeoutSelector();

            return await PostAsync<ClientResponseDTO, ResponseIdDTO>(logger, ApiEndpoints.Forms.FormResponses.FormatEndpointUri(_serverUrl, V6, formId, string.Empty), authToken, requestModel,
                cancellationToken, timeout);
        }

        /// <summary>
        /// The disposing flag is not checked, so the handler is disposed on every call, including a
        /// second Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _httpMessageHandler.Dispose();
        }

        /// <summary>
        /// Result of the binary GET; every construction in this class passes false for
        /// DoNotCacheResult.
        /// </summary>
        public record DownloadResult(string MimeType, string ContentDisposition, byte[] Data, int StatusCode, bool DoNotCacheResult) : IDownloadResult;
        /// <summary>
        /// Serializes with the given settings, or the shared ones when null. StringContent starts
        /// as text/plain with utf-8, and replacing ContentType leaves "application/json" with no
        /// charset parameter.
        /// </summary>
        private StringContent CreateJsonContent<TRequest>(TRequest requestModel, JsonSerializerSettings settings = null)
        {
            var json = JsonConvert.SerializeObject(requestModel, settings ?? _jsonSerializerSettings);
            var content = new StringContent(json);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return content;
        }

        /// <summary>
        /// Three cases: body logging on with HttpContent logs only content type and length at
        /// Information; body logging on with any other object logs it destructured at Debug,
        /// visible only if Debug is enabled; otherwise a line without body goes out at Information.
        /// The token is always masked.
        /// </summary>
        private void LogRequest(ILogger logger, string traceId, string authToken, HttpMethod method, string uri, object body)
        {
            if (_isLogBody && body != null)
            {
                if (body is HttpContent content)
                {
                    logger.Information(
                        $"Request. TraceId:{traceId}, AuthToken:{HideAuthToken(authToken)}, {method}:{uri}, ContentType:{content.Headers.ContentType}, ContentLength:{content.Headers.ContentLength}");
                }
                else
                {
                    logger.Debug("Request. TraceId:{traceId}, AuthToken:{authToken}, {method}:{uri}, Body:{@body}", traceId, HideAuthToken(authToken), method, uri,
                        body);
                }
            }
            else
            {
                logger.Information($"Request. TraceId:{traceId}, AuthToken:{HideAuthToken(authToken)}, {method}:{uri}");
            }
        }

        /// <summary>
        /// GET-only logging. A token already inside the URI's oauth_token query parameter is masked
        /// and the URI rebuilt before logging; otherwise the header token, if any, is logged masked
        /// next to the unchanged URI.
        /// </summary>
        private static void LogRequest(ILogger logger, string traceId, string authToken, string uri)
        {
            var buildUri = new Uri(uri);

            var query = buildUri.Query;
            // ParseQueryString accepts the Query string with its leading "?", and its ToString
            // re-encodes the values when the query is rebuilt, so the masked value shows
            // percent-encoded brackets.
            var queryParameters = HttpUtility.ParseQueryString(query);
            var authTokenParam = queryParameters["oauth_token"];

            if (string.IsNullOrEmpty(authTokenParam))
            {
                if (string.IsNullOrEmpty(authToken))
                {
                    logger.Information($"Request. TraceId:{traceId}, {HttpMethod.Get}:{uri}");
                }
                else
                {
                    logger.Information($"Request. TraceId:{traceId}, AuthToken:{HideAuthToken(authToken)}, {HttpMethod.Get}:{uri}");
                }
            }
            else
            {
                queryParameters["oauth_token"] = HideAuthToken(authTokenParam);

                var uri2 = new UriBuilder(uri)
                {
                    Query = queryParameters.ToString()
                };

                logger.Information($"Request. TraceId:{traceId}, {HttpMethod.Get}:{uri2}");
            }
        }

        /// <summary>
        /// Keeps only the last four characters for matching tokens across log lines: "abcdefgh"
        /// becomes "[TOKEN_HIDDEN]efgh", a token of four or fewer characters shows no tail, and
        /// null or "" becomes "[TOKEN_EMPTY]".
        /// </summary>
        private static string HideAuthToken(string authToken)
        {
            if (string.IsNullOrEmpty(authToken))
                return "[TOKEN_EMPTY]";

            return "[TOKEN_HIDDEN]" + (authToken.Length > 4 ? authToken.Substring(authToken.Length - 4) : string.Empty);
        }

        /// <summary>
        /// Scans this assembly for types assignable to IValidator and keys one instance by the DTO
        /// type it validates. Each such type needs a public parameterless constructor and a generic
        /// base class whose first argument is the DTO type; two validators for one DTO make
        /// ToDictionary throw ArgumentException.
        /// </summary>
        private static IDictionary<Type, IValidator> CreateValidators()
        {

            var types = Assembly.GetExecutingAssembly()
                .GetTypes()
                .Where(t => typeof(IValidator).IsAssignableFrom(t)).ToList();

            // The DTO type comes from the base class's first generic argument, so a validator
            // deriving from AbstractValidator<UserDTO> is stored under UserDTO; a non-generic base
            // gives an empty array, and indexing it throws.
            var dict = types
                .Select((t, _) => new
                {
                    t = t.BaseType!.GetGenericArguments()[0],
                    v = Activator.CreateInstance(t) as IValidator
                })
                .ToDictionary(t => t.t, t => t.v);

            return dict;
        }

        /// <summary>
        /// Validates against the runtime type of dto, not T, and always returns the same object: a
        /// missing validator is logged as an error and failures as a warning, but nothing throws on
        /// invalid data.
        /// </summary>
        private static T ValidateResponseDto<T>(T dto, ILogger logger)
        {

            // A null dto throws NullReferenceException from GetType, so callers must only pass
            // deserialized, non-null results.
            _validators.TryGetValue(dto!.GetType(), out var validator);

            if (validator == null)
            {
                logger.Error($"Validator for type {dto.GetType()} not found.");
            }
            else
            {
                var ctx = new ValidationContext<object>(dto);
                var validationResult = validator.Validate(ctx);
                if (!validationResult.IsValid)
                {
                    // Messages are joined with no separator: errors "A is required." and "B is
                    // invalid." give "DTO validation error. A is required.B is invalid.".
                    var message = "DTO validation error. " +
                        string.Join(null, validationResult.Errors.Select(t => t.ErrorMessage));
                    logger.Warning(message);
                }
            }

            return dto;
        }

        /// <summary>
        /// The task management calls below are plain pass-throughs: posts or gets with the current
        /// token and timeout, returning the unvalidated DTO.
        /// </summary>
        public Task<TaskDefinitionsMetaDTO> GetTaskDefinitionsManagementRulesAsync(ILogger logger, TaskDefinitionIdsDTO taskDefinitionIdsDTO, CancellationToken cancellationToken)
            => PostAsync<TaskDefinitionIdsDTO, TaskDefinitionsMetaDTO>(logger, ApiEndpoints.TaskManagement.Metadata.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), taskDefinitionIdsDTO, cancellationToken, _timeoutSelector());

        public Task<TaskAssigneeFilterValuesDTO> GetAssigneesAsync(ILogger logger, TaskAssigneeFilterValuesRequestDTO taskAssigneeFilterValuesRequestDTO, CancellationToken cancellationToken)
            => PostAsync<TaskAssigneeFilterValuesRequestDTO, TaskAssigneeFilterValuesDTO>(logger, ApiEndpoints.TaskManagement.Assignees.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), taskAssigneeFilterValuesRequestDTO, cancellationToken, _timeoutSelector());

        public Task<ContactFiltersDTO> GetTaskDefinitionContactFiltersAsync(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken)
            => GetAsync<ContactFiltersDTO>(logger, ApiEndpoints.TaskManagement.ContactFilters.FormatEndpointUri(_serverUrl, _apiVersion, taskDefinitionId), _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

        public Task<ContactFilterRowsDTO> GetTaskDefinitionContactFilterValuesAsync(ILogger logger, long contactFilterId, ContactFilterCriteriaDTO contactFilterCriteriaDTO, CancellationToken cancellationToken)
            => PostAsync<ContactFilterCriteriaDTO, ContactFilterRowsDTO>(logger, ApiEndpoints.TaskManagement.ContactFilterValues.FormatEndpointUri(_serverUrl, _apiVersion, contactFilterId),
                _accessTokenSelector(), contactFilterCriteriaDTO, cancellationToken, _timeoutSelector());

        public Task<DataModelRowsDTO> GetTaskDefinitionContactsAsync(ILogger logger, ContactFilterCriteriaDTO contactFilterCriteriaDTO, long taskDefinitionid, CancellationToken cancellationToken)
            => PostAsync<ContactFilterCriteriaDTO, DataModelRowsDTO>(logger, ApiEndpoints.TaskManagement.Contacts.FormatEndpointUri(_serverUrl, _apiVersion, taskDefinitionid),
                _accessTokenSelector(), contactFilterCriteriaDTO, cancellationToken, _timeoutSelector());

        public Task<TasksDTO> GetManagedTasksAsync(ILogger logger, TasksSearchDTO tasksSearchDTO, CancellationToken cancellationToken)
            => PostAsync<TasksSearchDTO, TasksDTO>(logger, ApiEndpoints.TaskManagement.TasksList.FormatEndpointUri(_serverUrl, _apiVersion),
                _accessTokenSelector(), tasksSearchDTO, cancellationToken, _timeoutSelector());

        public Task<TaskHistoriesDTO> GetTaskHistory(ILogger logger, long taskId, int limit, long offset, CancellationToken cancellationToken)
        {
            // limit and offset are turned into strings before being added, both always present.
            var queryParams = QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit.ToString()), "offset", offset.ToString());
            var queryString = QueryStringBuilder.Build(queryParams, true);
            return GetAsync<TaskHistoriesDTO>(logger, ApiEndpoints.TaskManagement.TaskHistory.FormatEndpointUri(_serverUrl, _apiVersion, taskId, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        public Task<TaskPropertyExistingValuesDTO> GetTasksPropertyValues(ILogger logger, long taskPropertyId, int limit, long offset, string query, CancellationToken cancellationToken)
        {
            // query is added as given next to limit and offset.
            var queryParams = QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.AddParameter(QueryStringBuilder.Create(), "limit", limit.ToString()), "offset", offset.ToString()), "query", query);
            var queryString = QueryStringBuilder.Build(queryParams, true);
            return GetAsync<TaskPropertyExistingValuesDTO>(logger, ApiEndpoints.TaskManagement.PropertyValues.FormatEndpointUri(_serverUrl, _apiVersion, taskPropertyId, queryString),
                _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        }

        public TryAsync<ReportsTO> GetDashboardsAsync(ILogger logger, CancellationToken cancellationToken)
        {
            // The dashboard list URI is built from the server URL alone, with no version or query.
            var uri = ApiEndpoints.Dashboards.List.FormatEndpointUri(_serverUrl);
            return TryGetAsync<ReportsTO>(logger, uri, _accessTokenSelector(), cancellationToken, _timeoutSelector());
        }

        public Task<ResponseUrlDTO> GetFormResponseUrlAsync(ILogger logger, long responseId, CancellationToken cancellationToken)
            => GetAsync<ResponseUrlDTO>(logger, ApiEndpoints.Responses.Url.FormatEndpointUri(_serverUrl, _apiVersion, responseId), _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

        /// <summary>
        /// Reuses UnassignTaskDTO with the contact id and the include-nulls settings, so the patch
        /// has the same shape as an unassign but names the new contact.
        /// </summary>
        public async Task ReassignTaskAsync(ILogger logger, long taskId, long contactId, CancellationToken cancellationToken)
        {
            await PatchAsync<UnassignTaskDTO>(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskId), _accessTokenSelector(), new UnassignTaskDTO(contactId), cancellationToken,
                _timeoutSelector(), new JsonSerializerSettings {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    NullValueHandling = NullValueHandling.Include
                });
        }
        /// <summary>
        /// Include-nulls settings without the shared date converter, so the due date is written in
        /// Json.NET's default format rather than the second-precision pattern.
        /// </summary>
        public async Task ChangeTaskDueDateAsync(ILogger logger, long taskId, DateTimeOffset date, CancellationToken cancellationToken)
        {
            await PatchAsync(logger, ApiEndpoints.Tasks.Task.FormatEndpointUri(_serverUrl, _apiVersion, taskId), _accessTokenSelector(), new TaskChangeDueDateDTO(date), cancellationToken,
                _timeoutSelector(), new JsonSerializerSettings {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    NullValueHandling = NullValueHandling.Include
                });
        }

        /// <summary>
        /// Single response read from the V6 endpoint, returned without validation.
        /// </summary>
        public Task<ResponseDTO> GetFormResponseAsync(ILogger logger, long responseId, CancellationToken cancellationToken)
            => GetAsync<ResponseDTO>(logger, ApiEndpoints.Responses.Get.FormatEndpointUri(_serverUrl, V6, responseId), _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

        /// <summary>
        /// Sync info is posted to a V3 endpoint without a timeout argument, so the 20-minute
        /// default applies.
        /// </summary>
        public Task<SyncCreateResponseDTO> UploadSyncInfo(ILogger logger, SyncCreateDTO syncCreateDTO, CancellationToken cancellationToken)
            => PostAsync<SyncCreateDTO, SyncCreateResponseDTO>(logger, ApiEndpoints.Users.SyncInfo.FormatEndpointUri(_serverUrl, V3),
                _accessTokenSelector(), syncCreateDTO, cancellationToken);

        /// <summary>
        /// The timeout is fixed at 1200000 ms here instead of being read from the selector.
        /// </summary>
        public Task<TaskPermitsDTOV3> GetTaskDefinitionPermissons(ILogger logger, long taskDefinitionId, CancellationToken cancellationToken)
            => GetAsync<TaskPermitsDTOV3>(logger, ApiEndpoints.TaskDefinitions.TasksDefinitionPermits.FormatEndpointUri(_serverUrl, V3, taskDefinitionId), _accessTokenSelector(), cancellationToken, timeout: 1200000, false);

        public Task<FeatureDTO> GetFeatureAvailability(ILogger logger, string featureName, CancellationToken cancellationToken)
            => GetAsync<FeatureDTO>(logger, ApiEndpoints.Features.Feature.FormatEndpointUri(_serverUrl, V3, featureName), _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);

        /// <summary>
        /// Commas in the comma-separated list are percent-encoded before the list goes into the
        /// URI: "a,b" becomes "a%2Cb".
        /// </summary>
        public Task<FeaturesDTO> GetFeaturesAvailability(ILogger logger, string featureNames, CancellationToken cancellationToken)
            => GetAsync<FeaturesDTO>(logger, ApiEndpoints.Features.SeveralFeatures.FormatEndpointUri(_serverUrl, V3, featureNames.Replace(",", "%2C")), _accessTokenSelector(), cancellationToken, _timeoutSelector(), false);
        /// <summary>
        /// Sends one event wrapped in a GA4Events batch with the device id from the factory and no
        /// access token; the response task is returned as a plain Task. When the override host is
        /// set, a trailing "/" is trimmed from it and the path and query of the configured GA4
        /// endpoint are kept by cutting off exactly the length of that endpoint's scheme, host and
        /// port.
        /// </summary>
        public Task SendGA4Event(GA4Event @event, ILogger logger, CancellationToken cancellationToken) =>
            PostAsync<GA4Events>(logger,
                GA4Uri(),
                null, new GA4Events(_httpClientFactory.GetDeviceId(), new[] { @event }), cancellationToken);

        /// <summary>
        /// The environment variable TELVOLIA_GA4_URL, when set (e.g. http://127.0.0.1:5080), takes the
        /// place of the scheme, host and port of Endpoints.Analytics.GA4.
        /// </summary>
        private static string GA4Uri() =>
            Environment.GetEnvironmentVariable("TELVOLIA_GA4_URL") is { Length: > 0 } host
                ? host.TrimEnd('/') + ApiEndpoints.Analytics.GA4.Substring(new Uri(ApiEndpoints.Analytics.GA4).GetLeftPart(UriPartial.Authority).Length)
                : ApiEndpoints.Analytics.GA4;

    }

}
