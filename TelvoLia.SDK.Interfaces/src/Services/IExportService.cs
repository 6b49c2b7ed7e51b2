/*
 * Exports a response to PDF from a web view for the selected pages, given the services that supply
 * answers, task and response data. The outcome arrives through processCompleted as either an
 * exception or a string. InProgress and ReadyForExport expose and signal export state.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;
using TelvoLia.SDK.Interfaces.Synchronization;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.Interfaces.UI.Forms;

public interface IExportService
{
    Task ExportToPdf(IEnumerable<int> selectedPages,
        IWebView rootView,
        IResponseViewModel responseViewModel,
        IAnswersService answersService,
        ITaskService taskService,
        Forms.IResponsesService responsesService,
        ResponseFactory responseFactory,
        Action<Either<Exception, string>> processCompleted, 
        CancellationTokenSource ctx,
        bool debugMode);

    void ReadyForExport();

    bool InProgress { get; }
}
