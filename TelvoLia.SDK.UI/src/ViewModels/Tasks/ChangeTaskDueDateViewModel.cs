/*
 * Holds the due date chosen for a task as an optional value and notifies bindings whenever it is
 * replaced.
 */
using LanguageExt;
using Serilog;
using System;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class ChangeTaskDueDateViewModel : ViewModelBase, IChangeTaskDueDateViewModel
    {
        #region Fields

        /// <summary>
        /// An unset value means no date has been chosen yet.
        /// </summary>
        private Option<DateTime> _selectedDate;

        #endregion Fields

        #region Constructors

        public ChangeTaskDueDateViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger) : base(eventBus, userContext, logger)
        {
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Passes the parent logger through unchanged.
        /// </summary>
        protected override ILogger CreateLogger(ILogger parrentLogger)
        {
            return parrentLogger;
        }

        #endregion Methods

        #region Properties

        public Option<DateTime> SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                _selectedDate = value;
                // Raised on every set, even when the same value is assigned again.
                OnPropertyChanged(nameof(SelectedDate));
            }
        }

        #endregion Properties
    }
}
