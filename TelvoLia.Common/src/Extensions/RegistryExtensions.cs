/*
 * Reads registry keys and values as Options, so a missing key or value yields None or false
 * instead of null.
 */
using LanguageExt;
using Microsoft.Win32;
using static LanguageExt.Prelude;

namespace TelvoLia.Common.Extensions;

public static class RegistryExtensions
{
    public static Option<RegistryKey> GetKey(this RegistryKey rootKey, string keyPath, bool writable = false)
    {
        return Optional(rootKey.OpenSubKey(keyPath, writable));
    }

    public static bool ValueExists(this Option<RegistryKey> key, string valueName)
    {
        return key.Match(k => k.GetValue(valueName) != null, () => false);
    }

    public static Option<int> GetInteger(this Option<RegistryKey> key, string valueName)
    {
        // String values are parsed, giving None on failure; any other value is cast to int, which
        // throws unless it is a boxed int.
        return key.Match(k => k.GetValue(valueName) switch
                {
                    string stringValue => int.TryParse(stringValue, out var value) ? Some(value) : None,
                    { } intValue => Some((int)intValue),
                    _ => None
                },
                () => None);
    }
}
