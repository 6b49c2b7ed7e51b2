/*
 * Returns true when the value equals any listed value; an empty list gives false.
 */
using System.Linq;

namespace TelvoLia.Common.Extensions;

public static class StructExtensions
{
    public static bool In<T>(this T target, params T[] set)
        where T : struct
    {
        return set.Any(k => k.Equals(target));
    }
}
