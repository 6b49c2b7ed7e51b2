/*
 * Builds the list of statuses a user can switch their task to and tracks which one is currently
 * picked. The constructor wraps each of the definition's ordered statuses in a nested
 * TaskStatusViewModel. It checks the item whose id matches the current status and disables closed
 * statuses while required form responses are still outstanding. Each item's command writes that
 * item back into the parent's CurrentStatus. The change button is enabled only while that
 * selection differs from the id passed in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class ChangeMyTaskStatusViewModel : ViewModelBase, IChangeTaskStatusViewModel
    {
        private ITaskStatusViewModel _currentStatus;

        private readonly long? _currentStatusId;

        public ChangeMyTaskStatusViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, long? currentStatusId, bool allResponsesSubmitted, ITaskDefinitionViewModel taskDefinitionViewModel) : base(eventBus, userContext, logger)
        {
            _currentStatusId = currentStatusId;
            var requiredFormSubmission = taskDefinitionViewModel.Model.RequireFormSubmissionToCloseTask;
            Statuses = taskDefinitionViewModel.OrderedStatuses.Map(a =>
            {
                // A status is disabled only when all three conditions hold: the definition
                // requires form submission to close, not all responses are submitted, and the
                // status is closed. For example, true, false and Closed true gives IsEnabled
                // false, while any other mix leaves it enabled.
                var statusVM = new TaskStatusViewModel(eventBus, UserContext, a, this, Logger)
                {
                    IsEnabled = requiredFormSubmission && !allResponsesSubmitted && a.Closed ? false : true,

                    IsChecked = currentStatusId == a.StatusId
                };
                return statusVM;
            });
            // Stays null when no status id equals currentStatusId.
            CurrentStatus = Statuses.FirstOrDefault(a => a.IsChecked);
        }

        /// <summary>
        /// Returns the given logger unchanged, adding no context.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parrentLogger)
        {
            return parrentLogger;
        }

        public class TaskStatusViewModel : ViewModelBase, ITaskStatusViewModel
        {
            #region Fields

            private bool _isChecked;

            #endregion Fields

            #region Constructors

            public TaskStatusViewModel(IEventBus eventBus, IUserContext userContext, MyTaskStatus status, ChangeMyTaskStatusViewModel parentViewModel, ILogger logger) : base(eventBus, userContext, logger)
            {
                Status = status;
                // Running the command sets the parent's CurrentStatus to the command argument, so
                // the selection is kept in one place on the parent.
                CurrentStatusChangedCommand = new RelayCommand<ITaskStatusViewModel>(a => parentViewModel.CurrentStatus = a, this, UICommands.TaskChangeStatus);
            }

            protected override ILogger CreateLogger(ILogger parentLogger)
            {
                // Adds the status title and the runtime type as logging context, supplied as
                // delegates rather than fixed values.
                return parentLogger
                    .ForFuncContext("Status", () => Status.Title)
                    .ForFuncContext("SuccessorContext", () => GetType());
            }

            #endregion Constructors

            #region Properties

            public ICommand CurrentStatusChangedCommand { get; }

            public MyTaskStatus Status { get; set; }

            public bool IsEnabled { get; set; }

            public bool IsChecked
            {
                get
                {
                    return _isChecked;
                }
                set
                {
                    _isChecked = value;
                    // Only IsChecked raises a notification here; IsEnabled and Status raise none
                    // when set.
                    OnPropertyChanged(nameof(IsChecked));
                }
            }

            #endregion Properties
        }

        public IEnumerable<ITaskStatusViewModel> Statuses { get; }
        public ITaskViewModel TaskViewModel { get; }
        public ITaskStatusViewModel CurrentStatus
        {
            get { return _currentStatus; }
            set
            {
                _currentStatus = value;
                // Calls InvalidateAll after storing the value, rather than notifying this one
                // property, because the computed IsChangeButtonEnabled depends on it.
                InvalidateAll();
            }
        }
        /// <summary>
        /// Compares by status id, so picking the status that was already current leaves the button
        /// disabled; for example, picking id 4 when 4 was passed in.
        /// </summary>
        public bool IsChangeButtonEnabled => CurrentStatus?.Status.StatusId != _currentStatusId;

    }

}
