/*
 * Declares a list of reference-type items that raises CollectionChanged and PropertyChanged
 * events. It restates the generic IList<T> members alongside object-typed counterparts such as
 * Add(object) returning an index and CopyTo(Array, int). Beyond these it adds AddRange,
 * RemoveByCondition taking a predicate, and an explicit Sort.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace TelvoLia.SDK.Interfaces;

public interface ISortedObservableCollection<T> : IList<T> where T : class
{
    T this[int index] { get; set; }

    int Count { get; }

    bool IsFixedSize { get; }

    bool IsReadOnly { get; }

    bool IsSynchronized { get; }

    object SyncRoot { get; }

    event NotifyCollectionChangedEventHandler CollectionChanged;

    event PropertyChangedEventHandler PropertyChanged;

    int Add(object value);

    void Add(T item);

    void AddRange(IEnumerable<T> items);

    void Clear();

    bool Contains(object value);

    bool Contains(T item);

    void CopyTo(Array array, int index);

    void CopyTo(T[] array, int arrayIndex);

    IEnumerator GetEnumerator();

    int IndexOf(object value);

    int IndexOf(T item);

    void Insert(int index, object value);

    void Insert(int index, T item);

    void Remove(object value);

    bool Remove(T item);

    void RemoveAt(int index);

    void RemoveByCondition(Func<T, bool> condition);

    void Sort();
}

/// <summary>
/// Lets a caller fetch an analytics UserInfo on demand without passing any arguments.
/// </summary>
public delegate TelvoLia.SDK.DTO.Analytics.UserInfo UserInfoGetter();
