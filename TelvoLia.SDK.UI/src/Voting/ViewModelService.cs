/*
 * Answers lookups for the voting UI by searching two lazily created view models for forms,
 * responses, tasks and task definitions. Task and definition data is returned as camelCase JSON
 * strings. The task-list and definition methods both use the first task definition whose form id
 * matches.
 */
using System;
using System.Linq;
using LanguageExt;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting
{
    public class ViewModelService : IViewModelService
    {
        /// <summary>
        /// Lazy, so the view models are created only on the first call that reads .Value, not when
        /// this service is constructed.
        /// </summary>
        private Lazy<IFormsViewModel> formsViewModel;
        private Lazy<IMyTasksViewModel> tasksViewModel;
        /// <summary>
        /// Shared by both JSON outputs so DTO members serialize camelCased, e.g. TaskId becomes
        /// taskId.
        /// </summary>
        private static readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings
        {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public ViewModelService(Lazy<IFormsViewModel> formsViewModel, Lazy<IMyTasksViewModel> tasksViewModel)
        {
            this.formsViewModel = formsViewModel;
            this.tasksViewModel = tasksViewModel;
        }

        public IFormViewModel GetFormViewModel(Form model, bool loadResponses, bool markAsInactive = false) => formsViewModel.Value.GetFormViewModel(model, loadResponses, markAsInactive);

        /// <summary>
        /// A matching task always wins: its FormResponseViewModel is returned, or None if that is
        /// null, and forms are not searched. Only when no task matches are all forms' responses
        /// flattened and searched by offline id.
        /// </summary>
        public Option<IResponseViewModel> GetResponseViewModel(string responseOfflineId) 
            => tasksViewModel.Value.Tasks.Find(a=>a.ResponseOfflineId == responseOfflineId)
                   .Match(taskVM => Optional(taskVM.FormResponseViewModel),
                       () => formsViewModel.Value.Forms.Map(form=> form.Responses)
                           .Bind(a=>a)
                           .Find(responseVM=>responseVM.Model.OfflineId == responseOfflineId)
                   );

        public bool CheckResponseExistence(long formId, string responseOfflineId)
        {
            // The form is looked up among the plain forms plus the forms attached to task
            // definitions, and the first match is taken. Its responses are then checked together
            // with every task's response, whichever form those belong to. With no form match the
            // result is false.
            return formsViewModel.Value.Forms.Append(tasksViewModel.Value.TaskDefinitions.Filter(tdVM=>tdVM.HasAttachedForm && tdVM.FormViewModel is not null)
                .Map(tdVM=>tdVM.FormViewModel))
                .Find(formVM => formVM.Model.FormId == formId)
                .Match(formVM => formVM.Responses
                    .Append(
                        tasksViewModel.Value.Tasks.Filter(task=>task.FormResponseViewModel is not null && task.FormResponseViewModel.Model is not null)
                            .Map(task => task.FormResponseViewModel))
                    .Any(responseVM => responseVM.Model.OfflineId == responseOfflineId), () => false);
        }

        public string GetTasksByFormId(long formId, long limit, long offset)
        {
            return tasksViewModel.Value.TaskDefinitions.Find(td=>td.Model.FormId == formId)
                .Match(td => tasksViewModel.Value.Tasks.Filter(task=>task.TaskDefinitionId == td.TaskDefinitionId)
                        .Cast<TelvoLia.SDK.UI.ViewModels.Tasks.MyTaskViewModel>().OrderByDescending(task=>task.TaskId)
                        .Skip((int)offset)
                        .Take((int)limit)
                        .Map(task=>
                        {
                            long taskId = task.Model.TaskId;
                            long statusId = task.Model.StatusId;
                            string description = task.Model.Description;
                            // A null task expression falls back to the definition's default. The
                            // same holds for the summary below.
                            string descriptionExpression = task.Model.DescriptionExpression ?? td.Model.DefaultTaskDescription;
                            string summary = task.Model.Summary;
                            string summaryExpression = task.Model.SummaryExpression ?? td.Model.DefaultTaskSummary;
                            // Created is paired with this machine's current UTC offset. A response
                            // DTO is attached only when the task has a response.
                            return new VotingTaskDTO(taskId, statusId, summary, summaryExpression, description, descriptionExpression, new DateTimeOffset(task.Model.Created, DateTimeOffset.Now.Offset), null, task.Response is not null ? new ResponseDTO(task.Response.OnlineId, task.Response.OfflineId) : null);
                        }).ToArray(),
                    () => System.Array.Empty<VotingTaskDTO>()).Apply(result=>JsonConvert.SerializeObject(result, _serializerSettings));
        }

        public string GetTaskDefinition(long formId)
        {
            return tasksViewModel.Value.TaskDefinitions.Find(td=>td.Model.FormId == formId)
                .Match(td =>
                {
                    long taskDefinitionId = td.Model.TaskDefinitionId;
                    long activeForDays = td.Model.ActiveForDays;
                    bool requireFormToClose = td.Model.RequireFormSubmissionToCloseTask;
                    long? statusQuestionId = td.Model.StatusQuestionId;
                    var properties = td.CustomProperties.Map(a=>new PropertyDTO(a.Value.PropertyId, a.Value.QuestionId, a.Value.AnswerId, a.Value.ValueType)).ToArray();
                    return JsonConvert.SerializeObject(new TaskDefinitionDTO(taskDefinitionId, activeForDays, requireFormToClose, statusQuestionId, td.Statuses.Values.Map(a=>new StatusDTO(a.StatusId, a.AnswerId, a.Closed, a.IsDefault)).ToArray(), properties), _serializerSettings);
                }, () => string.Empty);
        }
    }
}
