/*
 * Common contract for task filters. A filter has a type, label and target property or question. It
 * tests a possibly absent value with Apply, exposes and restores its setup as untyped objects
 * through GetConfiguration and Configure, and merges values into other filters.
 */
using LanguageExt;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.Interfaces.UI
{
    public interface IAbstractTaskFilter : ICloneable
    {
        TaskFilterType FilterType { get; }

        bool IsEmpty { get; }

        bool IsIncludeEmptyValue { get; set; }
        
        string Label { get; set; }

        long PropertyId { get; set; }

        string PropertyName { get; set; }

        long QuestionId { get; set; }

        bool Apply(Option<object> value);

        void Configure(object values);

        object GetConfiguration();

        void MergeFilterValuesTo(IAbstractTaskFilter[] to);

        void MergeValues(IEnumerable<IFilterValueViewModelBase> values);
    }
}
