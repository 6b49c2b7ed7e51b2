/*
 * Declares the factory delegates the UI uses to build view models for custom links, dashboards,
 * filter editors, responses, forms and get-more controls. It also declares two lookups that return
 * a tasks tab name and an optional user log directory.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Dashboards;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.UI.Dashboards;
using TelvoLia.SDK.Interfaces.UI.Forms;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;
using TelvoLia.SDK.UI.Voting;

namespace TelvoLia.SDK.Interfaces.UI
{
    public delegate ICustomLinkViewModel CutomLinkFactory(CustomLinkInfo linkInfo);

    public delegate IDashboardViewModel DashboardFactory(ReportTO dto);

    /// <summary>
    /// The editor receives its persistence as callbacks: a save of an IFilterSet, an existence
    /// check over a string and a long, and a save-as over a long and two strings.
    /// </summary>
    public delegate IEditFilterViewModel EditFilterVMFactory(
        ITasksViewModel tasksViewModel, 
        IFilterItemViewModel filterItemViewModel, 
        ISavedFilterViewModel savedFilterViewModel,
        Func<IFilterSet, Task> saveFilter,
        Func<string, long, Task<bool>> checkForExistance,
        Func<long, string, string, Task> saveFilterSetAs);

    public delegate IResponseViewModel ExtendedResponseFactory(
        IFormViewModel formVM,
        FormResponse response,
        bool editAllowed,
        VotingTaskDTO taskDTO,
        ITaskViewModel taskVM);

    public delegate IFormViewModel FormFactory(DTO.Entities.Forms.Form form);

    /// <summary>
    /// The factory receives a function rather than values, so the active count, the current index
    /// and the has-more flag are read each time the view model calls it.
    /// </summary>
    public delegate IGetMoreViewModel GetMoreViewModelFactory(Func<(long activeCount, long currentIdex, bool hasMore)> getCount);

    public delegate string GetTasksTabName();

    public delegate Option<string> GetUserLogDirectory();
}
