// Stand-in for the NetSparkle updater package (not served here): the update-check result that
// 009 IAppUpdater returns (UpdateInfo, UpdateStatus, AppCastItem). The updater itself is in
// Sparkle.cs, its UI interfaces in Interfaces.cs.
using NetSparkle.Enums;

namespace NetSparkle
{
    public class UpdateInfo
    {
        public UpdateInfo(UpdateStatus status, List<AppCastItem> updates = null)
        {
            Status = status;
            Updates = updates ?? new List<AppCastItem>();
        }

        public UpdateStatus Status { get; set; }

        public List<AppCastItem> Updates { get; set; }
    }

    public class AppCastItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string ReleaseNotesLink { get; set; }
        public string DownloadLink { get; set; }
    }
}

namespace NetSparkle.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        UserSkipped,
        CouldNotDetermine
    }
}
