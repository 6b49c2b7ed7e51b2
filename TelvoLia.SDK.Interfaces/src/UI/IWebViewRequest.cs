/*
 * A web request's URL, method, body stream, headers and a content-disposition flag.
 */
using System.Collections.Generic;
using System.IO;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IWebViewRequest
{
  string Url { get; }
  string Method { get; }
  Stream Content { get; }
  IEnumerable<KeyValuePair<string, string>> Headers { get; }
  bool noContentDisposition { get; }
}
