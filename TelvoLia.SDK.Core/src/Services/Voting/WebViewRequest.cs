/*
 * An immutable value carrying a web-view request's URL, method, body stream, headers and
 * content-disposition flag.
 */
using System.Collections.Generic;
using System.IO;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.Core.Services.Voting
{
    public record WebViewRequest(
        string Url,
        string Method,
        Stream Content,
        IEnumerable<KeyValuePair<string, string>> Headers,
        bool noContentDisposition) : IWebViewRequest;
}
