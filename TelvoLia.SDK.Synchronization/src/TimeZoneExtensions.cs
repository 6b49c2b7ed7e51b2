/*
 * Gives strings a property that reads the string as an IANA zone id and returns that zone's
 * standard UTC offset, using Eastern Standard Time for ids it cannot map.
 */
using LanguageExt;
using NodaTime.TimeZones;
using System;
using TimeZoneInfo = System.TimeZoneInfo;

namespace TelvoLia.SDK.Synchronization
{
    public static class TimeZoneExtensions
    {
        extension(string timeZoneId)
        {
            public TimeSpan ServerTimeZoneOffset
            {
                get
                {
                    var windowsTimeZoneName = TzdbDateTimeZoneSource.Default.TzdbToWindowsIds.Find(pair => pair.Key == timeZoneId).Match(tz => tz.Value, () => "Eastern Standard Time");
                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(windowsTimeZoneName);

                    // BaseUtcOffset ignores daylight saving, so America/New_York gives minus five
                    // hours all year.
                    return timeZone.BaseUtcOffset;
                }
            }
        }
    }
}
