/*
 * Builds form and response view models and answers existence lookups. The task and task-definition
 * queries return strings, and the task list is paged by limit and offset.
 */
namespace TelvoLia.SDK.Interfaces.Services;

using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.UI.Forms;

public interface IViewModelService
{
    Option<IResponseViewModel> GetResponseViewModel(string responseOfflineId);
    IFormViewModel GetFormViewModel(Form model, bool loadResponses, bool markAsInactive = false);
    bool CheckResponseExistence(long formId, string responseOfflineId);
    string GetTasksByFormId(long formId, long limit, long offset);
    string GetTaskDefinition(long formId);
}
