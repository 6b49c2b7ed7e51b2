using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TelvoLia.Common.TaskFilters;

/// <summary>
/// Binds the type names stored in a filter set to this application's own types, with generic
/// arguments of its own or of the core library, so a stored set can create no other type.
/// </summary>
public class FilterSetSerializationBinder : DefaultSerializationBinder
{
    public override Type BindToType(string? assemblyName, string typeName)
    {
        var type = base.BindToType(assemblyName, typeName);
        return IsOwnType(type) && type.GetGenericArguments().All(IsAllowedArgument)
            ? type
            : throw new JsonSerializationException($"Type '{typeName}' is not allowed in a filter set");
    }

    private static bool IsOwnType(Type type) => type.Assembly.GetName().Name!.StartsWith("TelvoLia.");

    private static bool IsAllowedArgument(Type type) =>
        (IsOwnType(type) || type.Assembly == typeof(object).Assembly) && type.GetGenericArguments().All(IsAllowedArgument);
}
