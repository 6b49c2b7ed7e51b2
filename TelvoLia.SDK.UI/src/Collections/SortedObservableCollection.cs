/*
 * Wraps a List<T> as a bindable list that raises PropertyChanged and CollectionChanged after its
 * mutations. Every mutation runs under one lock object, which is also exposed as SyncRoot, and the
 * change events are raised while that lock is held. Enumeration returns an enumerator over an
 * array copied under the lock, so callers iterate a snapshot. OnCollectionChanged sends each
 * subscriber its event on that subscriber's own dispatcher when it belongs to another thread.
 * Sort, AddRange, Clear and RemoveByCondition announce a Reset so that views rebuild.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TelvoLia.SDK.Interfaces;

//Reference: https://stackoverflow.com/questions/10527437/listt-wrapper-with-inotifycollectionchanged

namespace TelvoLia.SDK.UI.Collections
{
    /// <summary>
    /// The class constraint lets IndexOf(object) use an as-cast that yields null for values of
    /// other types.
    /// </summary>
    public class SortedObservableCollection<T> : IList<T>, IList, IReadOnlyList<T>, INotifyCollectionChanged, INotifyPropertyChanged, ISortedObservableCollection<T> where T : class
    {
        /// <summary>
        /// Mutators and snapshots take this lock. Reads through the indexer getter, Count, Contains
        /// and IndexOf do not take it.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly List<T> _list = new List<T>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        object IList.this[int index]
        {
            get { return _list[index]; }
            set
            {
                lock (_syncRoot)
                {
                    _list[index] = (T)value;
                    OnPropertyChanged("System.Collections.IList.Item");
                }
            }
        }

        T IReadOnlyList<T>.this[int index] => _list[index];

        public T this[int index]
        {
            get { return _list[index]; }
            set
            {
                lock (_syncRoot)
                {
                    _list[index] = value;
                    OnPropertyChanged("Item");
                    // A replaced element is announced as a Reset rather than a Replace, so
                    // listeners rebuild from the whole list.
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        public bool IsSynchronized
        {
            get { return true; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public int Add(object value)
        {
            Add((T)value);
            // IndexOf returns the first equal element. If the item is already at 0 in a 3-item
            // list, adding it again reports 0, not 3.
            return IndexOf((T)value);
        }

        public void Add(T item)
        {
            lock (_syncRoot)
            {
                _list.Add(item);
                OnPropertyChanged("Count");
                // The one-element array tells listeners exactly which item was added, so they can
                // update without a Reset.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new T[] { item }));
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (_syncRoot)
            {
                _list.AddRange(items);
                OnPropertyChanged("Count");
                // A Reset is sent instead of a multi-item Add because WPF collection views do not
                // accept range Add notifications.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void Clear()
        {
            lock (_syncRoot)
            {
                _list.Clear();
                OnPropertyChanged("Count");
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public bool Contains(object value)
        {
            return _list.Contains((T)value);
        }

        public bool Contains(T item)
        {
            return _list.Contains(item);
        }

        /// <summary>
        /// Sorts under the lock and raises Reset, so bound views pick up the new order.
        /// </summary>
        public void Sort()
        {
            lock (_syncRoot)
            {
                _list.Sort();
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        public void CopyTo(Array array, int index)
        {
            lock (_syncRoot)
            {
                // The as-cast gives null for an array whose element type is not T, and List.CopyTo
                // then throws ArgumentNullException.
                _list.CopyTo(array as T[], index);
            }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_syncRoot)
            {
                _list.CopyTo(array, arrayIndex);
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (_syncRoot)
            {
                // The array is copied under the lock, so other threads can change the list while a
                // caller is still looping without causing a modified-collection exception.
                return _list.ToArray().GetEnumerator();
            }
        }

        public int IndexOf(object value)
        {
            var item = value as T;
            // A null value or a value of another type returns -1 instead of throwing.
            // Contains(object) casts instead and throws on a wrong type.
            return item != null ? _list.IndexOf(item) : -1;
        }

        public int IndexOf(T item)
        {
            return _list.IndexOf(item);
        }

        public void Insert(int index, object value) => Add((T)value);

        public void Insert(int index, T item) => Add(item);

        public void Remove(object value) => Remove((T)value);

        public bool Remove(T item)
        {
            lock (_syncRoot)
            {
                bool result = _list.Remove(item);
                OnPropertyChanged("Count");
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new T[] { item }));
                return result;
            }
        }

        public void RemoveAt(int index)
        {
            lock (_syncRoot)
            {
                T item = _list[index];
                _list.RemoveAt(index);
                OnPropertyChanged("Count");
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new T[] { item }));
            }
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            lock (_syncRoot)
            {
                return _list.ToArray().AsEnumerable().GetEnumerator();
            }
        }

        /// <summary>
        /// The lock is taken again here. C# locks can be re-entered by the thread that holds them,
        /// so calling this from inside the locked mutators does not deadlock.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (_syncRoot)
            {
                if (CollectionChanged != null)
                {
                    // Handlers are walked one at a time because subscribers can belong to
                    // different dispatchers.
                    foreach (NotifyCollectionChangedEventHandler nh in CollectionChanged.GetInvocationList())
                    {
                        // Handlers whose target is not a DispatcherObject, including static
                        // handlers, run inline on the thread that made the change.
                        var dispObj = nh.Target as System.Windows.Threading.DispatcherObject;
                        if (dispObj != null)
                        {
                            var dispatcher = dispObj.Dispatcher;
                            if (dispatcher != null && !dispatcher.CheckAccess())
                            {
                                // We end up here from a background thread, so invoke on dispatcher thread
                                dispatcher.BeginInvoke(
                                    (Action)(() => nh.Invoke(this, e)),
                                    System.Windows.Threading.DispatcherPriority.DataBind);
                                // BeginInvoke returns at once, so the posted handler can run after
                                // the lock is released and after later changes. It still receives
                                // the event args captured here.
                                continue;
                            }
                        }

                        // Execute on the same thread
                        nh.Invoke(this, e);
                    }
                }
            }
        }

        /// <summary>
        /// When any item is removed, Count and a Reset CollectionChanged are raised. The ToArray
        /// snapshot is needed because removing while filtering the same list would throw.
        /// </summary>
        public void RemoveByCondition(Func<T, bool> condition)
        {
            lock (_syncRoot)
            {
                // Comparing the counts before and after decides whether anything changed. For
                // example, 5 items with 2 matches leave 3 and the events fire, while 0 matches
                // raise nothing.
                int countBefore = _list.Count;
                _list
                    .Filter(condition)
                    .ToArray()
                    .Iter(itemToRemove => _list.Remove(itemToRemove));
                if (_list.Count != countBefore)
                {
                    OnPropertyChanged("Count");
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
        }
    }
}
