/*
 * Asynchronously turns a web view request into an IDownloadResult, using the form's file manager
 * and model, the response offline id, a local-attachment test and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IWebViewResourceHandler
{
  Task<IDownloadResult> GetResource(IWebViewRequest webViewRequest, IFileManager formFileManager, Form formModel, string responseOfflineId, Func<string, bool> isLocalAttachment, CancellationToken cancellationToken);
}
