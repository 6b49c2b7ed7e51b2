/*
 * Awaits an HTTP response, logs it with a trace id, and turns its body into raw bytes, a string or
 * a JSON-deserialized object. First the response goes through the status check. On 401, or on 404
 * when the URL carries an oauth_token query value, that check calls the refresh delegate, clones
 * the request with the new token and resends it once through the supplied client. A successful
 * retry replaces the original response; otherwise the original error body is parsed and thrown as
 * ApiGWServerException. Cloning buffers the request body in memory so it can be sent a second
 * time.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using static System.Net.Mime.MediaTypeNames;
using TelvoLia.Common;

namespace TelvoLia.SDK.ApiGW
{
    public static class HttpExtensions
    {
        public static async Task<TResult> GetResponseContent<TResult>(
            this Task<HttpResponseMessage> task,
            IHttpClient client,
            Func<Task<string>> refreshTokenFunc,
            Action onUnsuccessfulTokenRefresh,
            ILogger logger,
            bool logBody,
            JsonSerializerSettings jsonSerializerSettings = null)
        {
            var response = await task;
            string content = null;
            object binaryContent = null;

            // traceid
            var traceIdHeader = response.Headers.FirstOrDefault(t => t.Key.Equals("TraceID"));
            var requestTraceIdHeader = response.RequestMessage.Headers.FirstOrDefault(t => t.Key.Equals("TraceID"));
            // Prefers the response's TraceID header over the request's. FirstOrDefault on a
            // missing key yields a default pair whose Value is null, so traceId ends up null when
            // neither message has one.
            string traceId = traceIdHeader.Value?.First() ?? requestTraceIdHeader.Value?.First();

            if (response.Content != null)
            {
                // Byte-array results are read raw and leave content null, which sends logging to
                // the summary line below.
                if (typeof(TResult) == typeof(byte[]))
                {
                    binaryContent = await response.Content.ReadAsByteArrayAsync();
                }
                else
                {
                    content = await response.Content.ReadAsStringAsync();
                }

                // logging
                if (logBody && content?.Length > 0 && response.Content.Headers?.ContentType?.MediaType == Application.Json)
                {
                    // Splices the trace id in after the body's first character, so {"a":1} with
                    // trace id t1 is logged as {"TraceId":t1, "a":1}.
                    string traceIdPhrase = @"""TraceId"":" + traceId + ", ";
                    logger.Debug("Response. " + content.Insert(1, traceIdPhrase));
                }
                else
                {
                    logger.Information($"Response. TraceId:{traceId}, URL: {response.RequestMessage.RequestUri}, ContentType:{response.Content.Headers.ContentType}, ContentLength:{response.Content.Headers.ContentLength}, HttpStatusCode: {response.StatusCode}({(int)response.StatusCode})");
                }
            }
            else
            {
                logger.Information($"Response. TraceId:{traceId}, URL: {response.RequestMessage.RequestUri}, HttpStatusCode: {response.StatusCode}({(int)response.StatusCode})");
            }

            // Passing the already-read string spares the error path a second read. The returned
            // response may be the retried one, which is why the body is read again below.
            response = await response.ThrowIfStatusCodeIsUnsuccessfull(client, refreshTokenFunc, onUnsuccessfulTokenRefresh, content);
            content = await response.Content.ReadAsStringAsync();

            if (typeof(TResult) == typeof(byte[]))
            {
                binaryContent = await response.Content.ReadAsByteArrayAsync();
                return (TResult)binaryContent;
            }
            else if (typeof(TResult) == typeof(string))
            {
                return (TResult)(object)content;
            }
            else
            {
                // Null settings leave Json.NET on its defaults.
                return JsonConvert.DeserializeObject<TResult>(content, jsonSerializerSettings);
            }
        }

        public static async Task<HttpResponseMessage> ThrowIfStatusCodeIsUnsuccessfull(
            this HttpResponseMessage response,
            IHttpClient httpClient,
            Func<Task<string>> tryRefreshTokenFunc,
            Action onUnsuccessfulTokenRefresh,
            string content = null)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Any failure other than ApiGWServerException inside ends up in the final catch,
                // where EnsureSuccessStatusCode throws HttpRequestException for the original
                // status. Such failures include the refresh delegate throwing, a send error on the
                // retry, or an error body that is not valid JSON.
                try
                {
                    // if 401 or (404 and legacy authentification method)
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.NotFound && response.RequestMessage.RequestUri.ToString().Contains("oauth_token"))
                    {
                        // Only an ApiGWServerException from the refresh or the resend fires
                        // onUnsuccessfulTokenRefresh before being rethrown. A retry that merely
                        // returns a failure status falls through to parsing the original
                        // response's error.
                        try
                        {
                            // try refresh token
                            var refreshedToken = await tryRefreshTokenFunc();

                            // refreshed token is got => try repeat the request
                            // clone
                            var retryRequestMessage = await response.RequestMessage.CloneAsync();
                            // In legacy mode the token travels in the oauth_token query value
                            // rather than in the Authorization header.
                            var isLegacyAuthMethod = retryRequestMessage.RequestUri.ToString().Contains("oauth_token");

                            // set Refreshed token
                            if (isLegacyAuthMethod)
                            {
                                // change auth query
                                var uriBuilder = new UriBuilder(retryRequestMessage.RequestUri);
                                var queryParams = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
                                queryParams["oauth_token"] = refreshedToken;
                                uriBuilder.Query = queryParams.ToString();
                                // ParseQueryString lets the new value overwrite the old one, and
                                // ToString re-encodes, e.g. ?a=1&oauth_token=old becomes
                                // ?a=1&oauth_token=new.
                                retryRequestMessage.RequestUri = uriBuilder.Uri;
                            }
                            else
                            {
                                // change auth header
                                retryRequestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(refreshedToken);
                            }

                            // send
                            var retryResult = await httpClient.SendAsync(retryRequestMessage);

                            // done if success
                            if (retryResult.IsSuccessStatusCode)
                            {
                                // Only one retry is made, and its response replaces the original
                                // for the caller.
                                return retryResult;
                            }
                        }
                        catch (ApiGWServerException)
                        {
                            // REST error => forward to core
                            onUnsuccessfulTokenRefresh?.Invoke();
                            throw;
                        }
                    }

                    // if we are here => first request was unsuccessful and retry request too
                    // throw serverResponseException                
                    var serverResponse = JsonConvert.DeserializeObject<ServerResponseDTO>(content ?? (content = await response.Content.ReadAsStringAsync()));
                    // For byte[] results content arrives null, so the body is read as text just
                    // above. An empty body deserializes to null, so a fallback DTO is built from
                    // the numeric status code and its enum name, e.g. 503 and ServiceUnavailable.
                    var serverErrorDto = serverResponse ?? new ServerResponseDTO((int)response.StatusCode, response.StatusCode.ToString(), string.Empty, new ServerResponseErrorDetails(new string[] { }), string.Empty, 0L);
                    throw new ApiGWServerException(serverErrorDto, serverErrorDto?.Message);
                }
                catch (ApiGWServerException)
                {
                    // forward REST error
                    throw;
                }
                catch (Exception)
                {
                    // forward other errors
                    response.EnsureSuccessStatusCode();
                    return response; // on success
                }
            }

            // on success
            return response;
        }

        public static async Task<HttpRequestMessage> CloneAsync(this HttpRequestMessage request)
        {
            // Content may be null for requests without a body; CloneAsync is an extension method,
            // so calling it on null is legal and returns null.
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = await request.Content.CloneAsync().ConfigureAwait(false),
                Version = request.Version
            };

            // Request headers exclude content headers, which travel with the cloned content
            // instead.
            foreach (var prop in request.Properties)
                clone.Properties.Add(prop);

            foreach (var header in request.Headers)
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);

            return clone;
        }

        public static async Task<HttpContent> CloneAsync(this HttpContent content)
        {
            if (content == null)
                return null;

            // The whole body is buffered so it can be resent; without rewinding to 0 the clone
            // would send an empty body.
            var stream = new MemoryStream();
            await content.CopyToAsync(stream).ConfigureAwait(false);
            stream.Position = 0;

            var clone = new StreamContent(stream);
            foreach (var header in content.Headers)
                clone.Headers.Add(header.Key, header.Value);

            return clone;
        }
    }
}
