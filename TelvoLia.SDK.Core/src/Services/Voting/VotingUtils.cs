using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using LanguageExt;
using Microsoft.Win32;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Synchronization.Thumbnails;
using Path = System.IO.Path;

namespace TelvoLia.SDK.Core.Services.Voting
{
    public static class VotingUtils
    {
        public static string GetUrl(string requestUrl, string serverUrl)
        {
            if (!requestUrl.StartsWith("http://wasurvey.local"))
            {
                return requestUrl;
            }

            return requestUrl
                .Substring("http://wasurvey.local".Length)
                .Insert(0, serverUrl);
        }

        /// <summary>
        /// The token is appended with "?", so a URL that already has a query string gets a second
        /// "?".
        /// </summary>
        public static string UpdateUrlWithToken(string url, string authToken) =>
            authToken switch
            {
                not null when url.Contains("/app/public/download/file/") || url.Contains("/app/public/file/upload/preview/") => $"{url}?access_token={authToken}",
                _ => url,
            };

        /// <summary>
        /// A token is returned only when the URL contains the server URL and is on the server's own
        /// host, so other hosts never receive it.
        /// </summary>
        public static string GetAuthToken(string url, string serverUrl, Func<string> accessTokenGetter) =>
            url?.Contains(serverUrl) == true && url.IsOnServer(serverUrl)
                ? accessTokenGetter?.Invoke()
                : null;

        /// <summary>
        /// A version of this method that takes the generic access token object, rather than just the token
        /// string. This enables us to just take the object from the session manager, without exposing the
        /// token string to the public domain.
        /// </summary>
        public static string GetAuthToken(string url, string serverUrl, Func<AccessToken> accessTokenGetter) =>
            url?.Contains(serverUrl) == true && url.IsOnServer(serverUrl)
                ? accessTokenGetter?.Invoke().Value
                : null;

        /// <summary>
        /// Order matters: the host must be rewritten first, or the server check in GetAuthToken
        /// fails and no token is added.
        /// </summary>
        public static string UpdateUrlForRBR(string requestUrl, string serverUrl, Func<string> accessTokenGetter)
        {
            var url = GetUrl(requestUrl, serverUrl);
            var authToken = GetAuthToken(url, serverUrl, accessTokenGetter);
            return UpdateUrlWithToken(url, authToken);
        }

        public static string GetDecodedUrl(this string url)
        {
            var remainingIndex = url.GetQueryIndex();
            // Cuts off the part from the last underscore onward; if there is no underscore the
            // whole URL is kept.
            var beforeParametersPart = remainingIndex >= url.Length ? url : url[..^remainingIndex];
            var processed = beforeParametersPart;

            var plusesInTheUrl = url.Contains('+');
            if (plusesInTheUrl)
            {
                // Protects literal pluses, which UrlDecode would otherwise turn into spaces.
                processed = processed.Replace("+", "magic_plus_character_placeholder");
            }

            processed = System.Web.HttpUtility.UrlDecode(processed);

            if (processed.Contains("magic_plus_character_placeholder"))
            {
                processed = processed.Replace("magic_plus_character_placeholder", "+");
            }

            return processed;
        }

        /// <summary>
        /// Counts characters from the end up to and including the last underscore. For "a_bc" it
        /// returns 3; with no underscore it returns length + 1.
        /// </summary>
        public static int GetQueryIndex(this string url)
        {
            return url.FoldBackUntil(0, (index, c) => ++index, (char c) => c == '_') + 1;
        }

        /// <summary>
        /// Yields the part of the thumbnail name before the first underscore, with the "thumb_"
        /// prefix removed.
        /// </summary>
        public static Option<string> GetLocalFilename(string url)
        {
            return Path.GetFileNameWithoutExtension(GetThumbnailFileName(url))
                .Replace("thumb_", string.Empty)
                .Split('_')
                .HeadOrNone();
        }

        /// <summary>
        /// If "wathumbnails/" is absent, IndexOf gives -1 and the slice starts at index 12.
        /// </summary>
        public static string GetThumbnailFileName(string url)
        {
            return url[(url.IndexOf("wathumbnails/") + "wathumbnails/".Length)..];
        }

        public static bool IsDefaultThumbnail(string filename) =>
            DefaultThumbnailProvider
            .ExtensionToThumbnailMap
            .Find(pair => pair.Item1 == filename.ToLower())
            .Match(
                (_) => true,
                () => false
            );

        /// <summary>
        /// Parses the url from the request. This logic is required by the SDK and clients.
        /// In RBR we request external images on the partner URLs thus we need to get the url as absolute path.
        /// Some clients search for a file in the file system once the URL of the request contains the file name,
        /// thus we need to remove the wasurvey.local
        /// </summary>
        public static string GetRequestUrl(IWebViewRequest request) =>
            new Uri(request.Url)
                .GetLeftPart(UriPartial.Path)
                .Replace("http://wasurvey.local", string.Empty);
    }
}
