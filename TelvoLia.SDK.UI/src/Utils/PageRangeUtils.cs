using System;
using System.Collections.Generic;
using System.Linq;
using TelvoLia.SDK.DTO.Extensions;

namespace TelvoLia.SDK.UI.Utils;

public static class PageRangeUtils
{
    public static bool IsRangeValid(string range)
    {
        if (range.IsNullOrEmpty())
            return false;
            
        return ValidateRange(range);
    }

    public static IEnumerable<int> GetAllPages(int pageCount)
    {
        // Returns pages 1 to pageCount. For zero the result is empty, and a negative count throws.
        return Enumerable.Range(1, pageCount);
    }

    /// <summary>
    /// This expects input that already passed IsRangeValid, because int.Parse throws on bad text.
    /// Only pages 1 to pageCount are kept, each once and in order, so "1-3,2,9" with 5 pages gives
    /// 1,2,3.
    /// </summary>
    public static IEnumerable<int> ParseRanges(string range, int pageCount)
    {
        List<int> fullRange = new();
        var subRanges = GetSubRanges(range);

        foreach (var subRange in subRanges)
        {
            switch (subRange.Length)
            {
                case 1:
                {
                    fullRange.Add(subRange[0]);
                    break;
                }
                case 2:
                {
                    // The "1-10" with pageCount 5 case becomes pages 1 to 5. If the start is past
                    // pageCount, the range adds nothing.
                    var pageRangeEnd = subRange[1] > pageCount ? pageCount : subRange[1];

                    for (int i = subRange[0]; i <= pageRangeEnd; i++)
                    {
                        fullRange.Add(i);
                    }

                    break;
                }
            }
        }

        return fullRange.Where(page => page >= 1 && page <= pageCount).Distinct().Order();
    }

    private static bool ValidateRange(string ranges)
    {
        if (ValidateRangeChars(ranges) == false) return false;

        var subRanges = GetSubRanges(ranges);

        if (ValidateSubRanges(subRanges) == false) return false;

        return true;
    }

    // Проверка, что строка будет иметь вид "1-2,7-8,10" или "1 - 2, 7-8, 10"
    private static bool ValidateRangeChars(string range)
    {
        char[] validCharacters = {
            '-', ',', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9'
        };

        // Only the characters are checked here, so spaces fail even though GetSubRanges trims
        // them. Text like "1-2-3" passes this check and is rejected later by its length of 3.
        if (range.Any(a => validCharacters.Contains(a) == false) ||
            range.StartsWith('-') || range.StartsWith(',') ||
            range.EndsWith('-') || range.EndsWith(',') ||
            range.Contains(",,") || range.Contains("--") ||
            range.Contains("-,") || range.Contains(",-"))
        {
            return false;
        }
            
        return true;
    }

    // Парсит входную строку и возвращает "массив массивов" содержащих диапазоны и отдельные страницы
    // Например "1–3,8,5-7" вернет [[1,3],[8],[5,7]]
    private static int[][] GetSubRanges(string range)
    {
        return range
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Map(a => a.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Map(subRange => subRange.Map(a => int.Parse(a)).ToArray()).ToArray();
    }

    // Проверяет все ли диапазоны и страницы в range валидны, зная что их всегда может быть или 1 или 2 (диапазон)
    // Чтобы все было валидно не должно быть полных диапазонов с обратным порядком (типа 4-1) или с одинаковыми значениями (1-1)
    private static bool ValidateSubRanges(int[][] subranges)
    {
        // Sub-ranges of any other length, such as "1-2-3", are rejected, and so is page 0.
        return subranges.All(a => (a.Length == 1 || (a.Length == 2 && a[0] < a[1])) && a[0] > 0);
    }
}
