/*
 * Stores T by key and path; lookups return an Option.
 */
using LanguageExt;

namespace TelvoLia.SDK.Interfaces;

public interface IResourceCache<T>
{
    Option<T> GetResource(string key, string path);

    void PutResource(string key, string path, T data);

    void Clear();
}
