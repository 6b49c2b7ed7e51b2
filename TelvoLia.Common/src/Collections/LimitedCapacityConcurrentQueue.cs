/*
 * Keeps only the newest Capacity items: each Enqueue through this type appends, then drops the
 * oldest entries until the count fits, under a lock shared with snapshot reads.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TelvoLia.Common.Collections;

public class LimitedCapacityConcurrentQueue<T> : ConcurrentQueue<T>
{
    public LimitedCapacityConcurrentQueue(int capacity)
    {
        Capacity = capacity;
    }

    public int Capacity { get; }

    /// <summary>
    /// This hides the base Enqueue rather than overriding it, so calls made through a
    /// ConcurrentQueue&lt;T&gt; reference skip the trimming. Example: with capacity 2 holding a,b,
    /// enqueuing c drops a.
    /// </summary>
    public new void Enqueue(T obj)
    {
        lock (_lockObject)
        {
            base.Enqueue(obj);

            while (Count > Capacity)
            {
                TryDequeue(out _);
            }
        }
    }

    public IEnumerable<T> GetCurrentItems()
    {
        lock (_lockObject)
        {
            return this.ToArray();
        }
    }

    private readonly object _lockObject = new();
}
