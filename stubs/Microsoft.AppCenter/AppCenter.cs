// Stand-in for the Microsoft.AppCenter, .Analytics and .Crashes packages (not served here): a
// plain analytics and crash-reporting service that sends nothing. AppCenter.Start (App.cs) turns
// on the services named; their events and error reports then go to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static readonly HashSet<Type> Started = new();

        public static void Start(string appSecret, params Type[] services)
        {
            lock (Started)
                Started.UnionWith(services);
        }

        internal static bool IsStarted(Type service)
        {
            lock (Started)
                return Started.Contains(service);
        }

        internal static string Format(IDictionary<string, string> properties) =>
            properties == null ? string.Empty : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (AppCenter.IsStarted(typeof(Analytics)))
                Trace.WriteLine($"Analytics event: {name} {AppCenter.Format(properties)}");
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>Never raised: nothing is sent, so no report fails to send.</summary>
        public static event EventHandler<FailedToSendErrorReportEventArgs> FailedToSendErrorReport;

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            if (!AppCenter.IsStarted(typeof(Crashes)))
                return;
            Trace.WriteLine($"Error report: {exception} {AppCenter.Format(properties)}");
            foreach (var attachment in attachments ?? [])
                Trace.WriteLine($"Attachment {attachment.FileName}:{Environment.NewLine}{attachment.Text}");
        }
    }

    public class FailedToSendErrorReportEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception { get; } = exception;
    }

    public class ErrorAttachmentLog
    {
        public string Text { get; private init; }
        public string FileName { get; private init; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName) =>
            new() { Text = text, FileName = fileName };
    }
}
