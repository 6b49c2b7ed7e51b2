using System;
using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class AttachmentStateExtensions
    {
        public const string ExistsOnDevice = "EXISTS_ON_DEVICE";
        public const string ExistsOnServer = "EXISTS_ON_SERVER";
        public const string Empty = "EMPTY";
        public const string Loading = "LOADING";

        extension(AttachmentState state)
        {
            public string JsRepresentation
            {
                get
                {
                    // New, uploadable and uploading attachments share the on-device string. Any
                    // state not listed throws, and the Loading constant is never returned here.
                    return state switch
                    {
                        AttachmentState.Uploadable => ExistsOnDevice,
                        AttachmentState.New => ExistsOnDevice,
                        AttachmentState.UploadInProgress => ExistsOnDevice,
                        AttachmentState.DownloadNeeded => ExistsOnServer,
                        AttachmentState.Empty => Empty,
                        _ => throw new NotSupportedException(nameof(state))
                    };
                }
            }
        }
    }
}
