namespace TelvoLia.SDK.UI.Extensions;

public static class ObjectExtensions
{
    /// <summary>The object as T, or null when it is not a T (the "as" operator in a call chain).</summary>
    public static T As<T>(this object obj) where T : class => obj as T;
}
