/*
 * Extends ObservableCollection<T> with a private lock around its reads and writes, and with change
 * notification that is aware of dispatchers. The members declared with new hide the base ones, so
 * the lock applies only when callers hold a variable of this type. Calls made through
 * ObservableCollection<T> or IList<T> reach the base members directly. The base calls
 * OnCollectionChanged after each change, and this override posts the event to a subscriber's
 * dispatcher when that subscriber lives on another thread. Add and Insert drop null items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;

namespace TelvoLia.SDK.UI.Collections
{
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Shared by every hiding member and by OnCollectionChanged, so change events are raised
        /// while it is held.
        /// </summary>
        private readonly object _lockObject = new object();

        public ThreadSafeObservableCollection() { }

        public ThreadSafeObservableCollection(IEnumerable<T> collection) : base(collection) { }

        public new T this[int index]
        {
            get { return base[index]; }
            set
            {
                lock (_lockObject)
                {
                    base[index] = value;
                }
            }
        }

        /// <summary>
        /// Overriding the event gives this class its own list of handlers, and OnCollectionChanged
        /// walks that list.
        /// </summary>
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// This override does not call base.OnCollectionChanged, so the base class's reentrancy
        /// check is not applied.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (_lockObject)
            {
                if (this.CollectionChanged != null)
                {
                    foreach (NotifyCollectionChangedEventHandler nh in this.CollectionChanged.GetInvocationList())
                    {
                        if (nh.Target is DispatcherObject dispObj)
                        {
                            var dispatcher = dispObj.Dispatcher;
                            if (dispatcher != null && !dispatcher.CheckAccess())
                            {
                                // We end up here from a background thread, so invoke on dispatcher thread
                                dispatcher.BeginInvoke(
                                    () =>
                                    {
                                        // Exceptions from handlers posted to a dispatcher are
                                        // swallowed. Handlers run inline below let their
                                        // exceptions reach the caller that changed the collection.
                                        try
                                        {
                                            nh.Invoke(this, e);
                                        }
                                        catch
                                        {
                                            // Ignore any exceptions
                                        }
                                    },
                                    DispatcherPriority.DataBind);
                                continue;
                            }
                        }

                        // Execute on the same thread
                        nh.Invoke(this, e);
                    }
                }
            }
        }

        public new void Add(T item)
        {
            // A null item is skipped without any notification, and Count stays the same.
            if (item ==  null)
            {
                return;
            }
            lock (_lockObject)
            {
                base.Add(item);
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (_lockObject)
            {
                // Each item goes through base.Add, so listeners get one Add notification per
                // non-null item instead of a Reset. For example, [a, null, b] raises two
                // notifications.
                foreach (var item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    base.Add(item);
                }
            }
        }

        public new void Move(int oldIndex, int newIndex)
        {
            lock (_lockObject)
            {
                base.Move(oldIndex, newIndex);
            }
        }

        public new void Clear()
        {
            lock (_lockObject)
            {
                base.Clear();
            }
        }

        public new bool Contains(T item)
        {
            lock (_lockObject)
            {
                return base.Contains(item);
            }
        }

        public new void CopyTo(T[] array, int index)
        {
            lock (_lockObject)
            {
                base.CopyTo(array, index);
            }
        }

        public new IEnumerator<T> GetEnumerator()
        {
            lock (_lockObject)
            {
                // Callers iterate the array copied under the lock, so changes made later do not
                // disturb a loop already running.
                return this.ToArray().AsEnumerable().GetEnumerator();
            }
        }

        // Be aware this method does not return array slice
        // this is typically used to copy items for adding them later in another collection
        public T[] Copy()
        {
            lock (_lockObject)
            {
                var arr = new T[this.Count];
                // This calls the hiding CopyTo, which takes the same lock again. Re-entering the
                // lock on the same thread is allowed.
                this.CopyTo(arr, 0);
                return arr;
            }
        }

        public new int IndexOf(T item)
        {
            lock (_lockObject)
            {
                return base.IndexOf(item);
            }
        }

        /// <summary>
        /// As in Add, a null item is dropped and no position is taken.
        /// </summary>
        public new void Insert(int index, T item)
        {
            if (item == null)
            {
                return;
            }
            lock (_lockObject)
            {
                base.Insert(index, item);
            }
        }

        public new bool Remove(T item)
        {
            lock (_lockObject)
            {
                return base.Remove(item);
            }
        }

        public new void RemoveAt(int index)
        {
            lock (_lockObject)
            {
                base.RemoveAt(index);
            }
        }
    }
}
