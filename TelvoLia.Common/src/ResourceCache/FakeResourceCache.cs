/*
 * A no-op cache that stores nothing, clears nothing and returns None for every lookup.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.Common.ResourceCache
{
    public class FakeResourceCache<T> : IResourceCache<T>
    {
        public void Clear() { }

        public Option<T> GetResource(string key, string path) { return None; }

        public void PutResource(string key, string path, T data) { }
    }
}
