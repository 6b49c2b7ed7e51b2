/*
 * Wraps a raw value and its display text. Typed equality and the hash code use only Value, and
 * ToString shows FormattedValue, or "[EMPTY]" when that is null, empty or whitespace.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.Core.Services;

public class CMValue : IEquatable<CMValue>, ICMValue
{
    public string Value { get; set; }
    public string FormattedValue { get; set; }

    public bool Equals(CMValue other)
    {
        return other is not null && Value == other.Value;
    }

    public override int GetHashCode()
    {
        // A null Value hashes like an empty string, so two instances with null Value, which are
        // equal, get the same hash.
        return Value?.GetHashCode() ?? string.Empty.GetHashCode();
    }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(FormattedValue))
            return FormattedValue;
        return "[EMPTY]";
    }
}
