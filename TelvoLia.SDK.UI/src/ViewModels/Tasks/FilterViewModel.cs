/*
 * Holds one column's filter, with its label, its selectable values and a selected value, and
 * reports selection changes to the owner through SelectedValueChanged. The owner sets
 * ClearAllInProgress to change the selection without raising that event. Clone rebuilds a copy
 * through the constructor, which carries no event subscribers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using TelvoLia.SDK.Core;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.UI.Commands;
using Serilog;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class FilterViewModel : ViewModelBase, IFilterViewModel
    {
        private ICMValue _selectedValue;
      
        public FilterViewModel(IEventBus eventBus,
                              IUserContext userContext,
                              ILogger logger,
                              string columnName,
                              long columnId,
                              string label,
                              IEnumerable<ICMValue> values,
                              ICMValue currentSelectedValue = null) : base(eventBus, userContext, logger)
        {
            (ColumnName, ColumnId, Label, Values) = (columnName, columnId, label, values);
            // Example: values {A, B, C} with current B leaves Values as {B}. No handler is
            // attached yet, so setting SelectedValue here invokes nothing.
            if (currentSelectedValue != null)
            {
                Values = new[] { currentSelectedValue };
                SelectedValue = currentSelectedValue;
            }

            ClearFilterCommand = new ActionCommand<IFilterViewModel>(
                () =>
                {
                    // Raises SelectedValueChanged with null unless a clear-all is in progress.
                    SelectedValue = null;
                },
                this,
                UICommands.AssigneeFilterClear);
        }

        protected override ILogger CreateLogger(ILogger parrentLogger)
        {
            return parrentLogger;
        }

        public bool ClearAllInProgress { get; set; }
        public event EventHandler<ICMValue> SelectedValueChanged;

        public string Label { get; }
        public long ColumnId { get; }
        public string ColumnName { get; }
        public IEnumerable<ICMValue> Values { get; set; }

        public ICommand ClearFilterCommand { get; }

        public IFilterViewModel Clone()
        {
            // The copy gets ClearAllInProgress false and no handlers, and when a value is selected
            // its Values holds only that value.
            return new FilterViewModel(EventBus, UserContext, Logger, ColumnName, ColumnId, Label, Values, SelectedValue);
        }

        public ICMValue SelectedValue
        {
            get => _selectedValue;
            set
            {
                _selectedValue = value;
                OnPropertyChanged(nameof(SelectedValue));

                // The property change above is raised even while the owner suppresses the event.
                if(!ClearAllInProgress)
                {
                    SelectedValueChanged?.Invoke(this, _selectedValue);
                }
            }
        }
    }
}
