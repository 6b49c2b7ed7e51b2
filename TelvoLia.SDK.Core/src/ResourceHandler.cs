/*
 * Looks up a key in the current WPF application's resources and casts the entry to the requested
 * type.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.Core;

public class ResourceHandler : IResourceHandler 
{
    public T GetResource<T>(string resourceKey)
    {
        var resources = System.Windows.Application.Current.Resources;
        return (T)resources[resourceKey];
    }
}
