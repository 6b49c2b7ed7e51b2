/*
 * Provides selectable filter values that notify bindings when IsSelected or Value changes. Each
 * value carries ids that tie it to a property, task, question and answer.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.Common.TaskFilters;

public class FilterValueViewModelBase : IFilterValueViewModelBase, INotifyPropertyChanged
{
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        // Raises PropertyChanged on every set, even when the value is unchanged.
        set
        {
            _isSelected = value;
            OnPropertyChanged("IsSelected");
        }
    }

    public long PropertyId { get; set; }
    public string DisplayValue { get; set; }
    public bool IsEmptyValue { get; set; }
    public long TaskId { get; set; }
    public long ValueId { get; set; }
    public long QuestionId { get; set; }
    public long? AnswerId { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) 
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class FilterValueViewModel<T> : FilterValueViewModelBase, IFilterValueViewModel<T>, ICloneable
{
    private T _value;

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            OnPropertyChanged("Value");
        }
    }

    /// <summary>
    /// MemberwiseClone copies the PropertyChanged delegate too, so the copy notifies the same
    /// subscribers as the original. A reference-type Value is also shared between them.
    /// </summary>
    public object Clone() => MemberwiseClone();
}
