/*
 * Holds an optional numeric range and an include-empty-values flag for one task property, seeded
 * from a NumericTaskFilter. Each setter publishes TaskFilterParameterChanged on the event bus, so
 * listeners are notified while seeding in the constructor and again during Clear.
 */
using TelvoLia.Common.TaskFilters;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Events;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{
    public class NumericTaskFilterViewModel : TaskFilterViewModelBase, INumericTaskFilterViewModel
    {
        private readonly string _label;
        /// <summary>
        /// Null means no bound on that side; IsEmpty treats both nulls as unset.
        /// </summary>
        private double? _from;
        private double? _to;
        private bool _isIncludeEmptyValue;
        public double? From
        {
            get
            {
                return _from;
            }
            set
            {
                _from = value;
                OnPropertyChanged(nameof(From));
                EventBus.Publish(new TaskFilterParameterChanged());
            }
        }

        public double? To
        {
            get
            {
                return _to;
            }
            set
            {
                _to = value;
                OnPropertyChanged(nameof(To));
                EventBus.Publish(new TaskFilterParameterChanged());
            }
        }

        public NumericTaskFilterViewModel(IEventBus eventBus, NumericTaskFilter filter, bool isManaged) : base(eventBus)
        {
            PropertyName = filter.PropertyName;
            PropertyId = filter.PropertyId;
            _label = filter.Label;
            // Bounds are assigned only when the source option holds a value, so an unset bound
            // stays null and raises no event.
            filter.From.IfSome(a => From = a);
            filter.To.IfSome(a => To = a);
            IsIncludeEmptyValue = filter.IsIncludeEmptyValue;
            IsManaged = isManaged;
        }

        public override string Label
        {
            get { return _label; }
        }

        public override TaskFilterType FilterType
        {
            get { return TaskFilterType.Numeric; }
        }
        public bool IsIncludeEmptyValue
        {
            get { return _isIncludeEmptyValue; }
            set
            {
                _isIncludeEmptyValue = value;
                // Publishes the filter event but raises no PropertyChanged, so bound views refresh
                // only when a caller announces the change, as Clear does.
                EventBus.Publish(new TaskFilterParameterChanged());
            }
        }

        public override bool IsEmpty
        {
            get
            {
                // Empty only when neither bound is set and empty values are not requested; a range
                // of 0 to 0 still counts as set.
                return From == null && To == null && !IsIncludeEmptyValue;
            }
        }

        public bool IsManaged { get; }

        public override void Clear()
        {
            From = null;
            To = null;
            IsIncludeEmptyValue = false;
            OnPropertyChanged(nameof(IsIncludeEmptyValue));
        }

        public override object GetConfiguration()
        {
            // Always throws, so callers must not request configuration from a numeric filter.
            throw new System.NotImplementedException("GetConfiguration is not supported in NumericTaskFilterViewModel");
        }


    }
}
