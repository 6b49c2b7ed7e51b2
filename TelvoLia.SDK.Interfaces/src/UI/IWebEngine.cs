/*
 * Declares a disposable web engine wrapper with an awaitable Initialize. RegisterDependencies
 * takes a host object and callbacks for new windows, downloads, navigation, alert dialogs,
 * resource requests, main-window closing and app exit. Scripts run through EvaluateScriptAsync,
 * which yields an Option string, or ExecuteScriptAsync, which yields only a bool.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.Interfaces.ApiGW;
using TelvoLia.SDK.Interfaces.DAL;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IWebEngine : IDisposable
{
  Task Initialize();
  void RegisterDependencies(object hostObject, Action<string> onNewWindowRequested, Func<bool> onDownloadStarting, Func<string, bool> onNavigationStarting, Action onAlertScriptDialogOpening,
    Action onNavigationCompleted, Func<IWebViewRequest, Task<Option<IDownloadResult>>> onWebResourceRequested, Action<CancelEventArgs> onMainWindowClosing, Action onAppExit);
  Task<Option<string>> EvaluateScriptAsync(string jsCode);
  Task<bool> ExecuteScriptAsync(string jsCode);
  void OpenDevTool();
  void Reload();
  Uri Uri { get; set; }
}
