/*
 * Common contract for parsed values-format pieces: each yields its text through GetValue.
 */
namespace TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;

public abstract class ValueFormatEntryBase
{
    public abstract string GetValue();
}
