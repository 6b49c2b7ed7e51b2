/*
 * Collection helpers: an Option-returning dictionary lookup, emptying a ConcurrentBag, and a lazy
 * distinct-by-key filter.
 */
using LanguageExt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using static LanguageExt.Prelude;

namespace TelvoLia.Common.Extensions;

public static class CollectionsExtensions
{
	public static Option<TValue> GetValue<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> source, TKey key)
	{
		return source.TryGetValue(key, out var value) ? Some(value) : None;
	}

	public static void Clear<T>(this ConcurrentBag<T> target)
	{
		// TryTake returns false once the bag is empty; items added by other threads while the loop
		// runs are removed too.
		while (target.TryTake(out _)) { }
	}

    public static IEnumerable<TSource> DistinctBy_<TSource, TKey>(this IEnumerable<TSource> source
        , Func<TSource, TKey> keySelector)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (keySelector == null)
        {
            throw new ArgumentNullException(nameof(keySelector));
        }

        // The iterator lives in a local function so the null checks run when the method is called,
        // not on first enumeration.
        return Iterate();

        IEnumerable<TSource> Iterate()
        {
            var knownKeys = new System.Collections.Generic.HashSet<TKey>();
            foreach (var element in source)
            {
                // Add is false for a key already seen, so the first element per key wins, in
                // source order: keys a, b, a yield elements one and two.
                if (knownKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }
}
