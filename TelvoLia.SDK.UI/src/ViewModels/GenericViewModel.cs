/*
 * Abstract view model that holds one model object of type T and raises a change notification when
 * it is replaced.
 */
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.UI.ViewModels
{
    public abstract class GenericViewModel<T> : ViewModelBase
    {
        private T _model;

        public GenericViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, T model) : base(eventBus, userContext, logger)
        {
            Model = model;
        }

        public T Model
        {
            get => _model;
            set
            {
                _model = value;
                // An empty property name follows the INotifyPropertyChanged convention that all
                // properties changed, so bindings to values derived from Model refresh too.
                OnPropertyChanged(string.Empty);
            }
        }
    }
}
