using System.Net.Http;
using System.Net.Http.Headers;

namespace TelvoLia.SDK.Interfaces;

/// <summary>
/// The HttpClient members the code calls, so a client can be handed out as an interface.
/// </summary>
public interface IHttpClient
{
    HttpRequestHeaders DefaultRequestHeaders { get; }

    TimeSpan Timeout { get; set; }

    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken);

    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken);

    Task<string> GetStringAsync(string requestUri);
}
