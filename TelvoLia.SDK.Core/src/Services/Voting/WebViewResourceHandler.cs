/*
 * Serves the resources an embedded web view asks for while a form is shown, and returns each one
 * as a download result with a status code. GetResource takes the request URL and passes it to
 * Match, which picks one handler by URL prefix or substring: the bundled survey script, attachment
 * URLs, a local file store answering POST, GET and OPTIONS, proxied requests forwarded over HTTP,
 * thumbnails, and everything else. Everything else is looked up in this form's resources, then in
 * shared resources, then in any stored form's resources, and is finally fetched from the server
 * with an access token. Files come from the temporary, per-response and per-form file managers,
 * and the file store keeps JSON metadata next to each file under the "fcstorage" key.
 */
using System.Runtime.InteropServices;
using System.Web;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.Common;
using TelvoLia.SDK.ApiGW;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.DAL;
using LanguageExt;
using TelvoLia.SDK.Interfaces.UI;

using static LanguageExt.Prelude;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TelvoLia.SDK.DTO.Entities.SharedResources;
using TelvoLia.SDK.DTO.Extensions;
using TelvoLia.SDK.DTO.Voting;

namespace TelvoLia.SDK.Core.Services.Voting;

public class WebViewResourceHandler : IWebViewResourceHandler
{
    /// <summary>
    /// Content disposition is null for every locally built result and is only filled in for
    /// responses forwarded by PerformExternalRequest.
    /// </summary>
    private record WebViewDownloadResult(string MimeType, string ContentDisposition, byte[] Data, int StatusCode, bool DoNotCacheResult) : IDownloadResult;

    /// <summary>
    /// Camel-case names are used both when OfflineFile metadata is first written on POST and when
    /// it is rewritten on GET, so both writes produce the same JSON shape.
    /// </summary>
    private readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings {ContractResolver = new CamelCasePropertyNamesContractResolver()};
    private readonly string _serverUrl;
    private readonly Func<AccessToken> _getAccessToken;
    private readonly IDataLayer _dataLayer;
    private readonly ITemporaryFileManager _temporaryFileManager;
    private readonly IFileManager _fileManager;
    private readonly IStorageManager<IFileManager> _storageManager;
    /// <summary>
    /// The script bytes are read from the embedded resource on the first script request and then
    /// reused for later requests.
    /// </summary>
    private readonly Lazy<byte[]> _waSurveyJs;
    private const string ThumbnailMimeType = "image/png";

    public WebViewResourceHandler(Server serverUrl, Func<AccessToken> getAccessToken, IDataLayer dataLayer, ITemporaryFileManager temporaryFileManager, IFileManager fileManager, IStorageManager<IFileManager> storageManager)
    {
        _serverUrl = serverUrl.Value;
        _getAccessToken = getAccessToken;
        _dataLayer = dataLayer;
        _temporaryFileManager = temporaryFileManager;
        _fileManager = fileManager;
        _storageManager = storageManager;
        _waSurveyJs = new Lazy<byte[]>(LoadWaSurveyJs);
    }

    /// <summary>
    /// The handler for all other requests is built here as a closure that captures this request,
    /// form and token. The responseOfflineId is used only by the thumbnail path.
    /// </summary>
    public async Task<IDownloadResult>
        GetResource(IWebViewRequest webViewRequest,
            IFileManager formFileManager,
            Form formModel,
            string responseOfflineId,
            Func<string, bool> isLocalAttachment,
            CancellationToken cancellationToken) =>
        await Match(
            VotingUtils.GetRequestUrl(webViewRequest),
            webViewRequest,
            formModel,
            isLocalAttachment,
            url => GetWaSurveyJs(),
            url => HandleThumbnailRequest(url, _temporaryFileManager, _fileManager, responseOfflineId, cancellationToken),
            ExternalAttachRequestHandler,
            FileStorageRequestHandler,
            HandleOtherResourcesRequest(_dataLayer, formFileManager, webViewRequest, formModel, cancellationToken));

    /// <summary>
    /// Looks in three places in turn: the temporary file manager by the name without extension,
    /// then the file manager under responseOfflineId, then a default image on disk under "thumbs\".
    /// The result is always 200 with image/png, even when the default image is used.
    /// </summary>
    private static async Task<IDownloadResult> HandleThumbnailRequest(string url, ITemporaryFileManager temporaryFileManager, IFileManager fileManager, string responseOfflineId, CancellationToken cancellationToken)
    {
        var filenameWithoutExtension = Path.GetFileNameWithoutExtension(VotingUtils.GetThumbnailFileName(url));
        byte[] thumbnailData = await (await temporaryFileManager.GetFileAsByteArray(filenameWithoutExtension))
                           .MatchAsync(c => c,
                               async () => await (await fileManager.GetFileAsByteArray(responseOfflineId, filenameWithoutExtension, cancellationToken))
                                                .Match(Task.FromResult,
                                                     async () => await GetDefaultThumbnail("thumbs\\" + VotingUtils.GetThumbnailFileName(url))));

        return Create200DownloadResult(ThumbnailMimeType, thumbnailData, true);
    }

    private string RemoveLoadFromRemoteMarker(string url)
    {
        if (!url.Contains("loadFromRemote=true"))
            return url;

        var uri = new Uri(url);
        // If the marker text is present but the URI has no query, the URL is returned unchanged.
        if (!uri.Query.IsNullOrEmpty())
        {
            var queryString = HttpUtility.ParseQueryString(uri.Query);
            queryString.Remove("loadFromRemote");

            string updatedQuery = QueryStringBuilder.Build(queryString, true);
            return uri.GetLeftPart(UriPartial.Path) + (updatedQuery.IsNullOrEmpty() ? string.Empty : "?" + updatedQuery);
        }

        return url;
    }

    /// <summary>
    /// Fallback order: this form's resources, then shared resources by exact path, then resources
    /// of any form, then a live request to the server.
    /// </summary>
    private Func<string, Task<IDownloadResult>> HandleOtherResourcesRequest(IDataLayer dataLayer, IFileManager formFileManager, IWebViewRequest request, Form formModel, CancellationToken cancellationToken) =>
        async requestUrl =>
        {
            // Only resources with the same FormId and Version as the shown form are considered,
            // and the first one whose normalized path equals the request URL is used.
            var formResource = (await dataLayer.FormsResources.GetManyAsync(c => c.FormId == formModel.FormId && c.FormVersion == formModel.Version)).ToArray()
                                                                              .Find(IsFormResource(requestUrl));

            // The fallback branch returns a task that has not finished yet, so the result is
            // awaited twice. A matched form resource is read from storage key
            // "{FormId}_{Version}". A missing file gives 404, and a found file gives a result that
            // may be cached.
            return await await formResource.MatchAsync(async resource => GetDownloadResult(await formFileManager.GetFileAsByteArray($"{formModel.FormId}_{formModel.Version}", resource.LocalPath, cancellationToken)),
                async () =>
                {
                    // Shared resources are compared by exact string equality, with no prefix
                    // stripping or query removal, and are read from a storage key equal to their
                    // Version.
                    var sharedResource = (await dataLayer.SharedResources.GetAllAsync()).Find(c => requestUrl == c.Path);

                    return sharedResource.MatchAsync(
                        async _ => GetDownloadResult(await formFileManager.GetFileAsByteArray(_.Version, _.LocalPath, cancellationToken)),
                        async () => await (await TryGetExternalResource(requestUrl)).MatchAsync(data => Create200DownloadResult(string.Empty, data, true),
                            async () =>
                            {
                                // Last resort: the absolute URL is built from the request and
                                // server, the token is added, and the loadFromRemote marker is
                                // removed before the request is forwarded.
                                var url = VotingUtils.GetUrl(request.Url, _serverUrl);
                                var authToken = VotingUtils.GetAuthToken(url, _serverUrl, _getAccessToken);
                                var updatedUrl = RemoveLoadFromRemoteMarker(VotingUtils.UpdateUrlWithToken(url, authToken));

                                return await PerformExternalRequest(request, updatedUrl);
                            }));
                });
        };

    /// <summary>
    /// OPTIONS gets an empty 200 without touching storage. Any method other than GET, POST or
    /// OPTIONS gets 400.
    /// </summary>
    private async Task<IDownloadResult> FileStorageRequestHandler(IWebViewRequest request)
    {
        return request.Method switch
        {
            "POST" => await HandleFileStoragePostRequest(request),
            "GET" => await HandleFileStorageGetRequest(request),
            "OPTIONS" => Create200DownloadResult(string.Empty, [], true),
            _ => Create400DownloadResult()
        };
    }

    /// <summary>
    /// Needs the headers file-key, ttl (an int), context (parsed by Enum.TryParse, so a name or a
    /// number), formId (a long) and responseOfflineId. If any is missing or fails to parse, the
    /// result is 400.
    /// </summary>
    private async Task<IDownloadResult> HandleFileStoragePostRequest(IWebViewRequest request)
    {
        try
        {
            var headers = request.Headers.ToDictionary();
            if (!headers.TryGetValue("file-key", out string? key) ||
                !headers.TryGetValue("ttl", out string? ttlString) || !int.TryParse(ttlString, out int ttl) ||
                !headers.TryGetValue("context", out string? contextString) || !Enum.TryParse<FileStorageContext>(contextString, out var context) ||
                !headers.TryGetValue("formId", out string? formIdString) || !long.TryParse(formIdString, out long formId) ||
                !headers.TryGetValue("responseOfflineId", out string? responseOfflineId))
            {
                return Create400DownloadResult();
            }

            // The whole body is buffered in memory. A null Content throws here and is turned into
            // 400 by the catch.
            var stream = new MemoryStream();
            await request.Content!.CopyToAsync(stream);
            byte[] data = stream.ToArray();
            // The stored name comes from the context's naming rule. It must be a non-empty
            // relative path with no ".." segment, or the request is rejected before anything is
            // written.
            string filename = context.GetFilenameForFileStorage(key, formId, responseOfflineId);
            if (!IsStorageRelativePath(filename))
                return Create400DownloadResult();

            // Both timestamp arguments get the same current Unix time in milliseconds, and GET
            // later moves only LastAccessedAt forward.
            long currentUnixTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            OfflineFile offlineFileMetadata = new($"http://fcstorage/{filename}", ttl, currentUnixTimestamp, currentUnixTimestamp, context);
            // The file and its metadata are written under the "fcstorage" key with no
            // cancellation, so a started write is not cut short.
            await _fileManager.AddOrUpdateFile("fcstorage", filename, data,
                JsonConvert.SerializeObject(offlineFileMetadata, _serializerSettings), CancellationToken.None);

            return Create200DownloadResult(string.Empty, [], true);
        }
        catch
        {
            return Create400DownloadResult();
        }
    }

    /// <summary>
    /// Paths that are not allowed give 404 here rather than 400. On a hit, LastAccessedAt in the
    /// stored metadata is refreshed before the bytes are returned, and nothing is updated when no
    /// metadata exists.
    /// </summary>
    private async Task<IDownloadResult> HandleFileStorageGetRequest(IWebViewRequest request) =>
        !IsStorageRelativePath(GetFilenameFromUrl(request)) ? Create404DownloadResult() :
        await (await _fileManager.GetFileAsByteArray("fcstorage", GetFilenameFromUrl(request), CancellationToken.None)).MatchAsync<byte[], IDownloadResult>(async data =>
        {
            var filename = GetFilenameFromUrl(request);
            await (_fileManager.GetFileMetadata("fcstorage", filename)).IfSomeAsync(async _ =>
            {
                var updatedOfflineFileMetadata = JsonConvert.DeserializeObject<OfflineFile>(_)! with {LastAccessedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};
                await _fileManager.UpdateFileMetadata("fcstorage", filename, JsonConvert.SerializeObject(updatedOfflineFileMetadata, _serializerSettings));
            });

            return Create200DownloadResult(string.Empty, data, true);
        }, Create404DownloadResult);

    private static string GetFilenameFromUrl(IWebViewRequest request) => request.Url.Replace("http://fcstorage/", string.Empty);

    /// <summary>
    /// "a/b.txt" passes. "/x", "../x" and "a/../b" fail, because they are rooted or contain a ".."
    /// segment between either kind of slash. An empty name also fails.
    /// </summary>
    private static bool IsStorageRelativePath(string filename) =>
        !string.IsNullOrEmpty(filename) &&
        !Path.IsPathRooted(filename) &&
        !filename.Split('/', '\\').Any(segment => segment == "..");

    /// <summary>
    /// A file found in temporary storage under the exact name is returned at once, as image/png for
    /// markup_ and thumb_ names and with an empty type otherwise. If not found, the first
    /// non-deleted attachment with the unprefixed name is looked up, and its file is read under its
    /// ResponseOfflineId using the prefixed name.
    /// </summary>
    private async Task<IDownloadResult> ExternalAttachRequestHandler(string localFilename) =>
        await (await _temporaryFileManager.GetFileAsByteArray(localFilename)).MatchAsync(data => Create200DownloadResult(IsMarkupFilename(localFilename) ? ThumbnailMimeType : IsThumbnailFilename(localFilename) ? ThumbnailMimeType : "", data, true),
            async () => await (await _dataLayer.FormsAttachments.GetManyAsync(c => c.LocalFileName == GetOriginalLocalFilename(localFilename) && c.State != AttachmentState.Deleted))
                     .HeadOrNone()
                     .MatchAsync(async attach =>
                     {
                         var data = await TryGetFileAsByteArray(_fileManager, attach.ResponseOfflineId, localFilename);
                         if (IsThumbnailFilename(localFilename))
                         {
                             // An empty read counts as missing. For thumbnails it is replaced by a
                             // default image chosen from the attachment's name.
                             var thumbData = data.Length != 0
                                                 ? data
                                                 : await GetDefaultThumbnail("thumbs\\" + attach.Name);

                             return Create200DownloadResult(ThumbnailMimeType, thumbData, true);
                         }

                         // A missing markup image gives 404 instead of a default image.
                         if (IsMarkupFilename(localFilename))
                             return data.Length != 0
                                        ? Create200DownloadResult(ThumbnailMimeType, data, true)
                                        : Create404DownloadResult();

                         // Plain attachments get 200 with the stored mime type even when the read
                         // returned no bytes.
                         return Create200DownloadResult(attach.MimeType, data, true);
                     }, Create404DownloadResult));


    private static bool IsMarkupFilename(string localFilename) => localFilename.StartsWith("markup_");

    /// <summary>
    /// "markup_a.jpg" and "thumb_a.jpg" both become "a.jpg". Markup is checked first, so
    /// "markup_thumb_a.jpg" becomes "thumb_a.jpg".
    /// </summary>
    private static string GetOriginalLocalFilename(string localFilename) =>
        IsMarkupFilename(localFilename)
            ? localFilename.Substring("markup_".Length)
            : IsThumbnailFilename(localFilename)
                ? localFilename.Substring("thumb_".Length)
                : localFilename;

    private static bool IsThumbnailFilename(string localFilename) => localFilename.StartsWith("thumb_");

    /// <summary>
    /// Searches the resources of every form, not only the current one, and reads from that form's
    /// storage if the storage manager has it. Otherwise the result is None.
    /// </summary>
    private async Task<Option<byte[]>> TryGetExternalResource(string requestUrl)
    {
        FormResource[] resources = (await _dataLayer.FormsResources.GetAllAsync()).ToArray();
        var matchingResource = resources.Find(IsFormResource(requestUrl));

        return await matchingResource.MatchAsync(async resource =>
        {
            return await (_storageManager.GetStorage($"{resource.FormId}_{resource.FormVersion}"))
                   .MatchAsync(async formFileManager => await formFileManager.GetFileAsByteArray($"{resource.FormId}_{resource.FormVersion}", resource.LocalPath, new CancellationTokenSource().Token),
                       () => None);
        }, () => Option<byte[]>.None);
    }

    private static Func<FormResource, bool> IsFormResource(string requestUrl) =>
        formResource =>
        {
            if (requestUrl.Contains("loadFromRemote=true"))
                return false;

            string localhostPrefix = GetLocalhostPrefix(formResource);
            string path = GetPath(formResource, localhostPrefix);

            if (!string.IsNullOrWhiteSpace(localhostPrefix))
                path = path.Replace(localhostPrefix, string.Empty);

            return path == requestUrl;
        };

    private static string GetPath(FormResource formResource, string prefix) => new Uri(prefix + formResource.Path).GetLeftPart(UriPartial.Path);

    private static string GetLocalhostPrefix(FormResource formResource) => formResource.Path.StartsWith("http") ? string.Empty : "http://wasurvey.local";

    /// <summary>
    /// Found data gives 200 with doNotCacheResult false, the only locally built result that allows
    /// caching. Missing data gives 404.
    /// </summary>
    private static IDownloadResult GetDownloadResult(Option<byte[]> optionalData) => optionalData.Match<IDownloadResult>(data => Create200DownloadResult(string.Empty, data, false), Create404DownloadResult);

    /// <summary>
    /// Paths are relative to the working directory, and "thumbs\Default.png" is used when the
    /// computed file does not exist.
    /// </summary>
    private static async Task<byte[]> GetDefaultThumbnail(string filePath)
    {
        string path = GetDefaultThumbnailFilename(filePath);
        return await File.ReadAllBytesAsync(File.Exists(path) ? path : "thumbs\\Default.png");
    }

    /// <summary>
    /// If the file is missing, the name is built from the extension up to the first underscore. For
    /// example, "thumbs\p.jpg_12" has extension ".jpg_12", which gives "thumbs\jpg.png".
    /// </summary>
    private static string GetDefaultThumbnailFilename(string filePath) => File.Exists(filePath)
                                                                              ? filePath
                                                                              : $"thumbs\\{string.Join(string.Empty, Path.GetExtension(filePath).Skip(1).TakeWhile(c => c != '_'))}.png";

    /// <summary>
    /// A missing file becomes an empty array, which the callers treat as not found by checking its
    /// length.
    /// </summary>
    public static async Task<byte[]> TryGetFileAsByteArray(IFileManager fileManager, string storageKey, string filename)
    {
        Option<byte[]> result = await fileManager.GetFileAsByteArray(storageKey, filename, CancellationToken.None);
        return result.Match(data => data, System.Array.Empty<byte>);
    }

    private Task<IDownloadResult> GetWaSurveyJs() => Task.FromResult(Create200DownloadResult("text/javascript", _waSurveyJs.Value, true));

    /// <summary>
    /// Error results carry no body, no type and no disposition, and are always marked as not
    /// cacheable.
    /// </summary>
    private static IDownloadResult Create400DownloadResult() => new WebViewDownloadResult(string.Empty, null!, [], 400, true);
    private static IDownloadResult Create404DownloadResult() => new WebViewDownloadResult(string.Empty, null!, [], 404, true);
    private static IDownloadResult Create200DownloadResult(string mimeType, byte[] data, bool doNotCacheResult) => new WebViewDownloadResult(mimeType, null!, data, 200, doNotCacheResult);

    /// <summary>
    /// The first matching case wins, so the order matters: any URL containing "waSurvey" gets the
    /// script, even one with the fcstorage prefix. For thumbnail URLs, a local attachment or
    /// default thumbnail goes to the thumbnail handler with the decoded URL, another filename goes
    /// to the attachment handler, and a URL with no local filename also goes to the thumbnail
    /// handler.
    /// </summary>
    private async Task<IDownloadResult> Match(
        string url,
        IWebViewRequest request,
        Form formModel,
        Func<string, bool> isLocalAttachment,
        Func<string, Task<IDownloadResult>> WaSurveyRequest,
        Func<string, Task<IDownloadResult>> ThumbnailRequest,
        Func<string, Task<IDownloadResult>> ExternalAttachmentRequest,
        Func<IWebViewRequest, Task<IDownloadResult>> FileStorageRequest,
        Func<string, Task<IDownloadResult>> OtherRequest) =>
        url switch
        {
            _ when url.Contains("waSurvey") => await WaSurveyRequest(url!),
            _ when url.StartsWith("http://fcattachment/") => await (await GetAttachmentLocalFilename(url))
                                                              .MatchAsync(async filename => await ExternalAttachmentRequest(filename),
                                                                   Create404DownloadResult),
            _ when url.StartsWith("http://fcstorage/") => await FileStorageRequest(request),
            _ when url.StartsWith("http://proxy") => await PerformExternalRequest(request, url),
            _ when url.Contains("wathumbnails/") => await VotingUtils.GetLocalFilename(url)
                                                                     .Match(localFilename => isLocalAttachment(localFilename) || VotingUtils.IsDefaultThumbnail(VotingUtils.GetThumbnailFileName(VotingUtils.GetDecodedUrl(url)))
                                                                                                 ? ThumbnailRequest(VotingUtils.GetDecodedUrl(url))
                                                                                                 : ExternalAttachmentRequest(localFilename),
                                                                         () => ThumbnailRequest(VotingUtils.GetDecodedUrl(url))),
            _ => await OtherRequest(url!)
        };

    private async Task<Option<string>> GetAttachmentLocalFilename(string url)
    {
        string[] values = url.Replace("http://fcattachment/", string.Empty).Split("/", StringSplitOptions.RemoveEmptyEntries);
        if (values.Length != 6 ||
            !long.TryParse(values[0], out _) ||
            !long.TryParse(values[2], out long questionId) ||
            !long.TryParse(values[3], out long answerId))
            return None;

        string offlineId = values[1];
        string localFilename = values[4];

        return _temporaryFileManager.FileExists(localFilename)
                   ? localFilename
                   : (await _dataLayer.FormsAttachments.GetManyAsync(c => c.ResponseOfflineId == offlineId && c.QuestionId == questionId && c.AnswerId == answerId && c.State != AttachmentState.Deleted))
                   .HeadOrNone().Match(c => Some(IsMarkupFilename(localFilename) ? $"markup_{c.LocalFileName}" : IsThumbnailFilename(localFilename) ? $"thumb_{c.LocalFileName}" : c.LocalFileName), () => None);
    }

    /// <summary>
    /// OPTIONS is answered locally. For proxy URLs, the target comes from the FC-ORIGINAL-URL
    /// header when it is present, and that header is not forwarded.
    /// </summary>
    private async Task<IDownloadResult> PerformExternalRequest(IWebViewRequest request, string url)
    {
        if (request.Method == "OPTIONS")
            return Create200DownloadResult(string.Empty, [], true);

        string updatedUrl = url;

        if (url.StartsWith("http://proxy"))
            request.Headers.Find(c => c.Key == "FC-ORIGINAL-URL")
                   .IfSome(header => updatedUrl = header.Value);

        // A new client and handler are created for each forwarded request.
        var httpClient = new HttpClientWithTimeoutHandling(new HttpClientHandler());

        var requestMessage = new HttpRequestMessage
        {
            Method = new HttpMethod(request.Method),
            RequestUri = new Uri(updatedUrl),
        };

        if (request.Content != null)
            requestMessage.Content = new StreamContent(request.Content);

        // Each header is offered to both the request headers and the content headers, so content
        // headers such as Content-Type reach the content, which the request header collection does
        // not accept.
        foreach (var header in request.Headers.Filter(c => c.Key != "FC-ORIGINAL-URL"))
        {
            requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
            requestMessage.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        // Any incoming Origin is replaced by the server URL.
        requestMessage.Headers.Remove("Origin");
        requestMessage.Headers.TryAddWithoutValidation("Origin", _serverUrl);

        try
        {
            // The remote status code, media type and disposition are passed through unchanged.
            // Failures while sending or reading the response give 404.
            var response = await httpClient.SendAsync(requestMessage);
            string contentType = response.Content?.Headers.ContentType?.MediaType;
            string contentDisposition = response.Content?.Headers.ContentDisposition?.ToString();
            byte[] contentData = await response.Content?.ReadAsByteArrayAsync();

            return new WebViewDownloadResult(contentType, contentDisposition, contentData, (int)response.StatusCode, true);
        }
        catch (Exception)
        {
            return Create404DownloadResult();
        }
    }

    /// <summary>
    /// Reads the resource named "&lt;entry assembly name&gt;.waSurvey.js" fully into memory, and is
    /// called once through the Lazy field.
    /// </summary>
    private static byte[] LoadWaSurveyJs()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly()!;
        using var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".waSurvey.js")!;
        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        return memoryStream.ToArray();
    }
}
