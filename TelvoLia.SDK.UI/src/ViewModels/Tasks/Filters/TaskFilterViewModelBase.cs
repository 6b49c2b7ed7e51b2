/*
 * Abstract base for task filter view models: subclasses supply the filter type, emptiness, label,
 * configuration and clearing, while the base holds the property name and id and defaults to single
 * selection with no empty-values option.
 */
using System.Windows;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI.Tasks.Filters;

namespace TelvoLia.SDK.UI.ViewModels.Tasks.Filters
{
	public abstract class TaskFilterViewModelBase : AbstractViewModel, ITaskFilterViewModelBase
	{
		public abstract TaskFilterType FilterType { get; }

		public abstract bool IsEmpty { get; }

		public abstract string Label { get; }

		public abstract object GetConfiguration();
		public abstract void Clear();

		public string PropertyName { get; protected set; }

		protected TaskFilterViewModelBase(IEventBus eventBus) : base(eventBus) { }

		public virtual bool IsMultiSelection => false;
		/// <summary>
		/// The search hint is the resource prefix followed by the subclass's Label.
		/// </summary>
		public string SearchHintLabel => ResourceHandler.GetResource<string>("FiltersPage.SearchFieldHintLabel") + " " + Label;

		public virtual bool IsIncludeEmptyValuesSelected => false;

		public long PropertyId { get; set; }
	}
}
