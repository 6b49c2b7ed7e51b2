using System;
using LanguageExt;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces.UI.Forms;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Filters
{
    public static class ResponseFilter
    {
        private static bool FilteredByKioskMode(IResponseViewModel response, bool kioskMode)
        {
            return kioskMode && response.Status == ResponseStatus.Interrupted;
        }

        private static bool FilteredByText(IResponseViewModel response, string searchPhrase)
        {
            return String.IsNullOrEmpty(searchPhrase) || response.Search(searchPhrase, response.FoundProperties);
        }

        private static bool FilteredByRecent(IResponseViewModel response, bool recentFilterApplied)
        {
            // A response is filtered out once its last update is two or more days old. For
            // example, an update 49 hours ago gives about 2.04 days and is filtered.
            return recentFilterApplied && TimeSpan.FromTicks(DateTime.Now.Ticks - response.UpdateDate).TotalDays >= 2;
        }

        /// <summary>
        /// All eight flag combinations are present, so every lookup finds a predicate. Recent plus
        /// changed, without the update flag, lets every response pass.
        /// </summary>
        private static readonly Map<(bool recentFiltered, bool changedFiltered, bool applicationUpdated), Func<IResponseViewModel, bool>> _filterStates =
            Map(
                ((false, false, false), (IResponseViewModel _) => true),
                ((true, false, false), (IResponseViewModel a) => a.Model.Status == ResponseStatus.Completed),
                ((true, false, true), (IResponseViewModel a) => a.Model.Status == ResponseStatus.Completed && a.Model.Changed),
                ((true, true, false), (IResponseViewModel _) => true),
                ((true, true, true), (IResponseViewModel a) => a.Model.Changed),
                ((false, true, false), (IResponseViewModel a) => a.Model.Status == ResponseStatus.Interrupted),
                ((false, true, true), (IResponseViewModel a) => a.Model.Status == ResponseStatus.Interrupted && a.Model.Changed),
                ((false, false, true), (IResponseViewModel a) => a.Model.Changed)
        );
    }
}
