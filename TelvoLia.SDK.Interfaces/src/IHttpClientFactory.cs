/*
 * Declares creation of HTTP clients from a message handler, auth token and timeout, plus
 * user-agent and device-id lookups.
 */
using System.Net.Http;

namespace TelvoLia.SDK.Interfaces;

public interface IHttpClientFactory
{
    IHttpClient CreateHttpClient(HttpMessageHandler httpMessageHandler, string authToken, int timeout, bool legacyAuthMethod = default);

    string GetUserAgent();

    string GetDeviceId();

    HttpRequestMessage AddHeadersAndTimeoutToRequest(HttpRequestMessage request, int timeout, string authToken, bool legacyAuthMethod = default);
}
