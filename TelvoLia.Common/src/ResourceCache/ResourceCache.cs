/*
 * A thread-safe two-level cache that stores each value under a key and then a path within that
 * key; a lookup returns None when either level is missing.
 */
using System.Collections.Concurrent;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.Common.ResourceCache;

public class ResourceCache<T> : IResourceCache<T>
{
	private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, T>> _cache = new();

	public void Clear()
	{
		// Emptying the inner dictionaries first means any inner dictionary still referenced
		// elsewhere is emptied as well.
		_cache.Values.Iter(k => k?.Clear());
		_cache.Clear();
	}

	public Option<T> GetResource(string key, string path) =>
		_cache.GetValue(key).Match(k => k.GetValue(path), () => None);

	public void PutResource(string key, string path, T data) =>
		_cache.GetOrAdd(key, _ => new ConcurrentDictionary<string, T>()).AddOrUpdate(path, data, (_, _) => data);
}
