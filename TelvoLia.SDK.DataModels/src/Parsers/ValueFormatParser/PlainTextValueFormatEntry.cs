/*
 * Literal text from a values-format string; GetValue returns it unchanged.
 */
namespace TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;

public class PlainTextValueFormatEntry : ValueFormatEntryBase
{
    private readonly string _value;
    
    public PlainTextValueFormatEntry(string value) => _value = value;

    public override string GetValue() => _value;
}
