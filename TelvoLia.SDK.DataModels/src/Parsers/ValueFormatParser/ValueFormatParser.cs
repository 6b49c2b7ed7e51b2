using TelvoLia.SDK.DataModels.Exceptions;
using TelvoLia.SDK.DTO.Entities.DataModels;

namespace TelvoLia.SDK.DataModels.Parsers.ValueFormatParser;

/// <summary>
/// Parse value for 'VALUES FORMAT' property from DataModel.
/// The result is a List of 2 types of entries:
/// 1) Column -> value referencing a DataModelColumn and its value is the column's format
/// 2) PlainText -> value without any special token that is used as it is
/// </summary>
public static class ValueFormatParser
{
    private const char OpeningSquareBrace = '[';
    private const char ClosingSquareBrace = ']';

    public static IEnumerable<ValueFormatEntryBase> Parse(string textToParse, IEnumerable<DataModelColumn> columns)
    {
        if (textToParse == null)
        {
            throw new ArgumentNullException(nameof(textToParse));
        }
        if (columns == null)
        {
            throw new ArgumentNullException(nameof(columns));
        }

        var result = new List<ValueFormatEntryBase>();
        var textScanIndex = 0;
        var currentEntryText = string.Empty;
        var bracketEncountered = false;

        while (textScanIndex < textToParse.Length)
        {
            var c = textToParse[textScanIndex];
            if (bracketEncountered)
            {
                if (IsClosingBrace(c))
                {
                    bracketEncountered = false;
                    // "[]" holds no id, so it is kept as literal text and merged into the next
                    // plain-text run.
                    if (currentEntryText.Length == 0)
                    {
                        currentEntryText += @"[]";
                    }
                    else
                    {
                        result.Add(new ColumnValueFormatEntry(currentEntryText, columns));
                        currentEntryText = string.Empty;
                    }
                }
                else if (IsOpeingnBrace(c))
                {
                    // A second '[' ends the pending reference, so "[12[" keeps "[12" as text and a
                    // new reference starts.
                    AddPlainTextEntry(result, OpeningSquareBrace + currentEntryText);
                    currentEntryText = string.Empty;
                    bracketEncountered = true;
                }
                else
                {
                    // Only digits may appear in a reference; e.g. "[1a]" falls back to the text
                    // "[1a" followed by the plain "]".
                    if (!IsValidColumnIdCharacter(c))
                    {
                        bracketEncountered = false;
                        currentEntryText = $"{OpeningSquareBrace}{currentEntryText}{c}";
                    }
                    else
                    {
                        currentEntryText += c;
                    }
                }
            }
            else
            {
                if (IsOpeingnBrace(c))
                {
                    AddPlainTextEntry(result, currentEntryText);
                    currentEntryText = string.Empty;
                    bracketEncountered = true;
                }
                else
                {
                    currentEntryText += c;
                }
            }

            textScanIndex++;
        }

        // An unclosed bracket at the end is kept as text, e.g. "ab[12" gives one entry "ab[12".
        AddPlainTextEntry(result, bracketEncountered ? OpeningSquareBrace + currentEntryText : currentEntryText);

        return result;
    }

    private static bool IsOpeingnBrace(char c)
    {
        return c == OpeningSquareBrace;
    }

    private static bool IsClosingBrace(char c)
    {
        return c == ClosingSquareBrace;
    }

    private static bool IsValidColumnIdCharacter(char c)
    {
        return char.IsDigit(c);
    }

    /// <summary>
    /// Add PlainText entries that are not inside brackets.
    /// Consecutive plain text is merged into a single PlainTextEntry.
    /// The entry in brackets can be treated as 1 ColumnValueFormatEntry because bracket cannot be nested
    /// </summary>
    private static void AddPlainTextEntry(List<ValueFormatEntryBase> result, string currentEntryText)
    {
        if (string.IsNullOrEmpty(currentEntryText))
        {
            return;
        }

        // Merging keeps plain text in one entry, so no two PlainText entries are ever adjacent in
        // the result.
        var last = result.LastOrDefault();
        
        // if the previous entry was a PlainText -> merge the PlainTextEntry -> only 1 for the next few consecutive entries
        if (last is PlainTextValueFormatEntry entry)
        {
            result.Add(new PlainTextValueFormatEntry(result.Last().GetValue() + currentEntryText));
            result.Remove(entry);
        }
        else
        {
            result.Add(new PlainTextValueFormatEntry(currentEntryText));
        }
    }
}
