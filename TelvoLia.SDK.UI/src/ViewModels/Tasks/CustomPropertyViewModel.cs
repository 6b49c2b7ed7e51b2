/*
 * Wraps one custom property of a task for display and sorting. It carries a label, the raw text, a
 * parsed value, and the property's definition and model, and it orders instances by their parsed
 * values.
 */
using System;
using TelvoLia.SDK.DTO.Entities.Tasks;
using TelvoLia.SDK.Interfaces.Services.Tasks;

namespace TelvoLia.SDK.UI.ViewModels.Tasks
{
    public class CustomPropertyViewModel : IComparable, ICustomPropertyViewModel
    {
        private string _label;
        /// <summary>
        /// The getter appends a colon for display, while LabelWithoutFormatting returns the text as
        /// it was set.
        /// </summary>
        public string Label { get => _label + ":"; set => _label = value; }
        public string LabelWithoutFormatting => _label;
        public string Value { get; set; }
        public object ParsedValue { get; set; }
        public TaskDefinitionCustomProperty Definition { get; set; }
        public MyTaskPropertyValue Model { get; set; }


        public int CompareTo(object obj)
        {
            // An unset parsed value sorts first, returning -1 even when the other side is also
            // unset.
            if (ParsedValue == null)
            {
                return -1;
            }

            // Any argument that is not a CustomPropertyViewModel, including null, compares as
            // equal.
            if (obj != null && obj as CustomPropertyViewModel is CustomPropertyViewModel tpViewModel)
            {
                if (ParsedValue.GetType() == typeof(string))
                {
                    // Strings use string.CompareTo, since the > operator is not defined for them.
                    return ((dynamic)ParsedValue).CompareTo(tpViewModel.ParsedValue);
                }
                // Other types are compared with == and > bound at run time, so they must support
                // those operators. For example, this 3 against other 5 gives -1, and 5 against 3
                // gives 1.
                if ((dynamic)tpViewModel.ParsedValue == (dynamic)ParsedValue)
                {
                    return 0;
                }
                if ((dynamic)tpViewModel.ParsedValue > (dynamic)ParsedValue)
                {
                    return -1;
                }
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Displays the raw text Value.
        /// </summary>
        public override string ToString() => Value;
    }
}
