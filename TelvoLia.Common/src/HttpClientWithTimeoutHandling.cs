/*
 * Sends requests with an optional per-request timeout read from the request's options under
 * "RequestTimeout". The two shorter SendAsync overloads pass ResponseContentRead and, where
 * needed, CancellationToken.None to the full one. The full one links the caller's token to a
 * source that also cancels after that timeout, and raises TimeoutException for any cancellation
 * the caller did not ask for.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.Common
{
    /// <summary>
    /// An HttpClient that honours the per-request timeout HttpRequestExtensions.SetTimeout stores
    /// under "RequestTimeout", and reports a timeout (the request's or the client's) as
    /// TimeoutException rather than as a cancellation.
    /// </summary>
    public class HttpClientWithTimeoutHandling : HttpClient, IHttpClient
    {
        private static readonly HttpRequestOptionsKey<TimeSpan?> TimeoutKey = new("RequestTimeout");

        public HttpClientWithTimeoutHandling()
        {
        }

        public HttpClientWithTimeoutHandling(HttpMessageHandler handler) : base(handler)
        {
        }

        public HttpClientWithTimeoutHandling(HttpMessageHandler handler, bool disposeHandler) : base(handler, disposeHandler)
        {
        }

        /// <summary>
        /// These use new, so they hide HttpClient's methods rather than override them. The timeout
        /// handling applies only when they are called through this type or IHttpClient.
        /// </summary>
        public new Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
            => SendAsync(request, HttpCompletionOption.ResponseContentRead, CancellationToken.None);

        public new Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);

        public new async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            // The linked source cancels when either the caller's token or the timer fires, and
            // disposing it stops the timer once the send ends.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // With no option, or a null value, only the caller's token and the client's Timeout
            // can cancel.
            if (request.Options.TryGetValue(TimeoutKey, out var timeout) && timeout.HasValue)
            {
                cts.CancelAfter(timeout.Value);
            }

            try
            {
                // Awaited rather than returned directly, so the catch below sees the cancellation.
                return await base.SendAsync(request, completionOption, cts.Token);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A 5-second option on a slow server lands here. So does the client's Timeout,
                // since neither cancels the caller's token. A cancellation the caller asked for is
                // rethrown unchanged.
                throw new TimeoutException($"The request to {request.RequestUri} timed out.", ex);
            }
        }
    }
}
