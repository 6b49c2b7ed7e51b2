/*
 * Decides whether a response stays visible in a list. It combines a kiosk-mode check, a check on
 * how recently the response was updated, a text search and a status filter. The status filter is
 * looked up from a table keyed by the three status flags.
 */
using System;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Forms;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Filters
{
    public static class ResponseFilter
    {
        /// <summary>
        /// True when the response stays in view: not hidden by kiosk mode or the recent filter,
        /// matching the search phrase, and passing the completed/in-progress/not-uploaded filters.
        /// </summary>
        public static bool FilterResponse(IResponseViewModel response, bool inProgressFilterApplied, bool completedFilterApplied,
            bool notUploadedFilterApplied, bool recentFilterApplied, bool kioskMode, string searchPhrase)
        {
            // The table key is matched by position (completed, in progress, not uploaded),
            // whatever the tuple field names say.
            return !FilteredByKioskMode(response, kioskMode)
                   && !FilteredByRecent(response, recentFilterApplied)
                   && FilteredByText(response, searchPhrase)
                   && _filterStates[(completedFilterApplied, inProgressFilterApplied, notUploadedFilterApplied)](response);
        }

        private static bool FilteredByKioskMode(IResponseViewModel response, bool kioskMode)
        {
            // In kiosk mode, in-progress responses are hidden.
            return kioskMode && response.Status == ResponseStatus.IN_PROGRESS;
        }

        private static bool FilteredByText(IResponseViewModel response, string searchPhrase)
        {
            // A null or empty phrase matches every response.
            return String.IsNullOrEmpty(searchPhrase) || response.Search(searchPhrase, response.FoundProperties);
        }

        private static bool FilteredByRecent(IResponseViewModel response, bool recentFilterApplied)
        {
            // UpdateDate is read as ticks. With the recent filter on, a response last updated
            // three days ago is hidden, and one updated a day ago stays visible.
            return recentFilterApplied && TimeSpan.FromTicks(DateTime.Now.Ticks - response.UpdateDate).TotalDays >= 2;
        }

        /// <summary>
        /// All eight flag combinations are present, so the lookup never misses. With both the
        /// completed and in-progress flags set, every status passes, and the not-uploaded flag adds
        /// a Changed requirement; for example, completed plus not-uploaded keeps only changed,
        /// completed responses.
        /// </summary>
        private static readonly Map<(bool recentFiltered, bool changedFiltered, bool applicationUpdated), Func<IResponseViewModel, bool>> _filterStates =
            Map(
                ((false, false, false), (IResponseViewModel _) => true),
                ((true, false, false), (IResponseViewModel a) => a.Model.Status == ResponseStatus.COMPLETED),
                ((true, false, true), (IResponseViewModel a) => a.Model.Status == ResponseStatus.COMPLETED && a.Model.Changed),
                ((true, true, false), (IResponseViewModel _) => true),
                ((true, true, true), (IResponseViewModel a) => a.Model.Changed),
                ((false, true, false), (IResponseViewModel a) => a.Model.Status == ResponseStatus.IN_PROGRESS),
                ((false, true, true), (IResponseViewModel a) => a.Model.Status == ResponseStatus.IN_PROGRESS && a.Model.Changed),
                ((false, false, true), (IResponseViewModel a) => a.Model.Changed)
        );
    }
}
