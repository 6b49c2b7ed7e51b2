/*
 * Resolves a resource by key, with the caller choosing its type.
 */
namespace TelvoLia.SDK.Interfaces;

public interface IResourceHandler
{
    T GetResource<T>(string resourceKey);
}
