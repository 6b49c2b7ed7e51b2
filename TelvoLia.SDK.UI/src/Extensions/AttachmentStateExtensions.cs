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
                    // Client-only, replaced and downloaded attachments share the on-device string; one
                    // deleted on the client is empty. Any state not listed throws, and the Loading
                    // constant is never returned here.
                    return state switch
                    {
                        AttachmentState.ReplacedOnClient => ExistsOnDevice,
                        AttachmentState.OnlyClient => ExistsOnDevice,
                        AttachmentState.BothServerAndClient => ExistsOnDevice,
                        AttachmentState.OnlyServer => ExistsOnServer,
                        AttachmentState.DeletedOnClient => Empty,
                        _ => throw new NotSupportedException(nameof(state))
                    };
                }
            }
        }
    }
}
