/*
 * Builds HTTP clients and prepares individual HttpRequestMessages with one shared header set. That
 * set is an Authorization token with gzip and appVersion on the non-legacy path, a deviceId, a
 * User-Agent built once per process, and a fresh TraceID/SpanID pair. Device id and default
 * timeout come from delegates read at call time, so later changes to their sources take effect.
 * CreateHttpClient sets default headers on the client, so every request through it shares one
 * TraceID, while AddHeadersAndTimeoutToRequest stamps a new pair on each request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.Common
{
    public class HttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Invoked on every client or request creation rather than stored as a value, so the
        /// current device id is always sent.
        /// </summary>
        private readonly Func<string> _deviceIdSelector;
        /// <summary>
        /// Supplies the default timeout in milliseconds that AddHeadersAndTimeoutToRequest compares
        /// its argument against.
        /// </summary>
        private readonly Func<int> _timeoutSelector;
        /// <summary>
        /// Computed once per process; when there is no entry assembly the version slot is empty,
        /// because a null interpolates as nothing.
        /// </summary>
        private static readonly string _userAgent =
            $"FieldSuite WDC {Assembly.GetEntryAssembly()?.GetName(false).Version} {Environment.OSVersion.VersionString}";

        public HttpClientFactory(Func<string> deviceIdSelector, Func<int> timeoutSelector)
        {
            _deviceIdSelector = deviceIdSelector ?? throw new ArgumentNullException(nameof(deviceIdSelector));
            _timeoutSelector = timeoutSelector ?? throw new ArgumentNullException(nameof(timeoutSelector));
        }

        public IHttpClient CreateHttpClient(HttpMessageHandler httpMessageHandler, string authToken,
            int timeout, bool legacyAuthMethod = false)
        {
            var httpClient = new HttpClientWithTimeoutHandling(httpMessageHandler, false)
            {
                Timeout = TimeSpan.FromMilliseconds(timeout)
            };

            // The auth group is all-or-nothing: with legacyAuthMethod set or an empty token, none
            // of Authorization, gzip or appVersion is added.
            if (!legacyAuthMethod && !string.IsNullOrEmpty(authToken))
            {
                // The one-argument constructor puts the whole token in the scheme slot, so the
                // header carries the raw token with no parameter after it.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(authToken);
                httpClient.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

                if (Assembly.GetEntryAssembly() != null)
                {
                    httpClient.DefaultRequestHeaders.Add("appVersion",
                        Assembly.GetEntryAssembly().GetName().Version.ToString(3));
                }
            }

            httpClient.DefaultRequestHeaders.Add("deviceId", _deviceIdSelector());
            httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgent);

            // The "N" format gives 32 hex digits without hyphens; SpanID is the last 16 of them,
            // so it always equals the TraceID's second half.
            var traceId = Guid.NewGuid().ToString("N");
            var tracePart = traceId.Substring(16, 16);
            httpClient.DefaultRequestHeaders.Add("TraceID", traceId);
            httpClient.DefaultRequestHeaders.Add("SpanID", tracePart);

            return httpClient;
        }

        public string GetUserAgent()
        {
            return _userAgent;
        }

        public HttpRequestMessage AddHeadersAndTimeoutToRequest(HttpRequestMessage request, int timeout,
            string authToken, bool legacyAuthMethod = false)
        {
            // The argument wins whenever it differs from the selector's value: with a default of
            // 30000 and a timeout of 10000 the request gets 10000 ms; the selector is invoked
            // twice here.
            var t = _timeoutSelector();
            if (timeout != _timeoutSelector())
            {
                t = timeout;
            }
            request.SetTimeout(TimeSpan.FromMilliseconds(t));

            if (!legacyAuthMethod && !string.IsNullOrEmpty(authToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue(authToken);
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

                if (Assembly.GetEntryAssembly() != null)
                {
                    request.Headers.Add("appVersion", Assembly.GetEntryAssembly().GetName().Version.ToString(3));
                }
            }

            request.Headers.Add("deviceId", _deviceIdSelector());
            // ParseAdd splits the agent string into product tokens and adds them to the typed
            // User-Agent collection.
            request.Headers.UserAgent.ParseAdd(GetUserAgent());

            var traceId = Guid.NewGuid().ToString("N");
            var tracePart = traceId.Substring(16, 16);
            request.Headers.Add("TraceID", traceId);
            request.Headers.Add("SpanID", tracePart);

            return request;
        }

        public string GetDeviceId()
        {
            return _deviceIdSelector();
        }
    }
}
