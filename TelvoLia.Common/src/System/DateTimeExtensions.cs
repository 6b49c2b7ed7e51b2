/*
 * Adds calendar helpers to DateTime: day, week and month boundaries, membership tests relative to
 * today, and (from, to) tuples for yesterday, today and tomorrow. Weeks run Monday to Sunday. Most
 * "begin" values are midnight and most "end" values are 23:59:59.999 of the last day. The
 * membership properties build a boundary pair from DateTime.Today and pass it to the inclusive
 * IsInRange, so their answers depend on the local clock at the moment of the call.
 */
using LanguageExt;

namespace System
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Inside this block value is the receiver, so members read like instance properties, e.g.
        /// someDate.IsToday.
        /// </summary>
        extension(DateTime value)
        {
            public bool IsYesterday
                => value.Date == DateTime.Today.AddDays(-1);

            public bool IsToday
                => value.Date == DateTime.Today;

            public bool IsTomorrow
                => value.Date == DateTime.Today.AddDays(1);

            // Steps back one day at a time until Monday and keeps value's time of day: a Wednesday
            // at 14:30 gives Monday 14:30, and a Sunday steps back six days. The other week
            // members call it on value.Date, so they start from midnight.
            public DateTime BeginOfWeek
            {
                get
                {
                    var startOfTheWeek = DayOfWeek.Monday;
                    var date = new DateTime(value.Ticks);
                    while (date.DayOfWeek != startOfTheWeek)
                    {
                        date = date.AddDays(-1);
                    }
                    return date;
                }
            }

            // Monday plus 6 days is Sunday, then set to its last millisecond.
            public DateTime EndOfWeek
            {
                get
                {
                    var beginOfWeek = value.Date.BeginOfWeek;
                    var endOfWeek = beginOfWeek.AddDays(6);
                    return new DateTime(endOfWeek.Year, endOfWeek.Month, endOfWeek.Day, 23, 59, 59, 999);
                }
            }

            // The end of this week plus one day is Monday 23:59:59.999; rebuilding from year,
            // month and day drops that time back to midnight.
            public DateTime BeginOfNextWeek
            {
                get
                {
                    var endOfWeek = value.Date.EndOfWeek;
                    var endOfNextWeek = endOfWeek.AddDays(1);
                    return new DateTime(endOfNextWeek.Year, endOfNextWeek.Month, endOfNextWeek.Day);
                }
            }

            public DateTime EndOfNextWeek
            {
                get
                {
                    var startOfNextWeek = value.Date.BeginOfNextWeek;
                    var endofNextWeek = startOfNextWeek.AddDays(6);
                    return new DateTime(endofNextWeek.Year, endofNextWeek.Month, endofNextWeek.Day, 23, 59, 59, 999);
                }
            }

            // Monday of this week minus 7 days, at midnight.
            public DateTime BeginOfPreviousWeek
            {
                get
                {
                    var startOfWeek = value.Date.BeginOfWeek;
                    return startOfWeek.AddDays(-7);
                }
            }

            // The day before this week's Monday is the previous Sunday.
            public DateTime EndOfPreviousWeek
            {
                get
                {
                    var beginOfWeek = value.Date.BeginOfWeek;
                    var endOfWeek = beginOfWeek.AddDays(-1);
                    return new DateTime(endOfWeek.Year, endOfWeek.Month, endOfWeek.Day, 23, 59, 59, 999);
                }
            }

            public DateTime BeginOfCurrentMonth
                => new DateTime(value.Year, value.Month, 1);

            // Returns the last day of the month at midnight, without the 23:59:59.999 time the
            // other end values carry.
            public DateTime EndOfCurrentMonth
                => new DateTime(value.Year, value.Month, DateTime.DaysInMonth(value.Year, value.Month));

            // For a January value, AddMonths(-1) rolls back to December of the prior year.
            public DateTime BeginOfPreviousMonth
                => new DateTime(value.Year, value.Month, 1).AddMonths(-1);

            public DateTime EndOfPreviousMonth
            {
                get
                {
                    var startOfLastMonth = new DateTime(value.Year, value.Month, 1).AddMonths(-1);
                    // The first of the previous month plus one month minus one day is its last
                    // day: for a March value in a leap year this gives February 29.
                    return new DateTime(startOfLastMonth.Year, startOfLastMonth.Month, startOfLastMonth.AddMonths(1).AddDays(-1).Day, 23, 59, 59, 999);
                }
            }

            public DateTime BeginOfNextMonth
                => new DateTime(value.Year, value.Month, 1).AddMonths(1);

            public DateTime EndOfNextMonth
            {
                get
                {
                    var startOfNextMonth = value.BeginOfNextMonth;
                    var endOfNextMonth = startOfNextMonth.AddMonths(1).AddDays(-1);
                    return new DateTime(endOfNextMonth.Year, endOfNextMonth.Month, endOfNextMonth.Day, 23, 59, 59, 999);
                }
            }
        }

        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        public static bool IsInRange(this DateTime value, DateTime from, DateTime to)
            => value >= from && value <= to;

        /// <summary>
        /// A None bound leaves that side open, so with both None every value is in range.
        /// </summary>
        public static bool IsInRange(this DateTime value, Option<DateTime> from, Option<DateTime> to)
            => from.Match(
                    Some: f => f <= value,
                    None: () => true)
                && to.Match(
                    Some: t => value <= t,
                    None: () => true);

        extension(DateTime value)
        {
            // Month and year must both match, so the same month of another year is excluded.
            public bool IsInCurrentMonth
                => DateTime.Today.Month == value.Month && DateTime.Today.Year == value.Year;

            public bool IsInCurrentWeek
                => value.IsInRange(DateTime.Today.BeginOfWeek, DateTime.Today.EndOfWeek);

            public bool IsInPreviousWeek
                => value.IsInRange(DateTime.Today.BeginOfPreviousWeek, DateTime.Today.EndOfPreviousWeek);

            public bool IsInNextWeek
                => value.IsInRange(DateTime.Today.BeginOfNextWeek, DateTime.Today.EndOfNextWeek);

            public bool IsInPreviousMonth
                => value.IsInRange(DateTime.Today.BeginOfPreviousMonth, DateTime.Today.EndOfPreviousMonth);

            public bool IsInNextMonth
                => value.IsInRange(DateTime.Today.BeginOfNextMonth, DateTime.Today.EndOfNextMonth);

            // Keeps the date of value and sets the time to its last millisecond.
            public DateTime EndOfDay
                => new DateTime(value.Year, value.Month, value.Day, 23, 59, 59, 999);
        }

        /// <summary>
        /// Each tuple runs from midnight to 23:59:59.999 of the chosen day, read from DateTime.Now.
        /// </summary>
        public static (DateTime from, DateTime to) Yesterday()
            => (
                DateTime.Now.Date.AddDays(-1),
                DateTime.Now.AddDays(-1).EndOfDay
            );

        public static (DateTime from, DateTime to) Today()
            => (
                DateTime.Now.Date,
                DateTime.Now.EndOfDay
            );

        public static (DateTime from, DateTime to) Tomorrow()
            => (
                DateTime.Now.AddDays(1).Date,
                DateTime.Now.AddDays(1).EndOfDay
            );
    }
}
