/*
 * Exposes a raw string value alongside a formatted string form of it.
 */
namespace TelvoLia.SDK.Interfaces;

public interface ICMValue
{
    string FormattedValue { get; }

    string Value { get; }
}
