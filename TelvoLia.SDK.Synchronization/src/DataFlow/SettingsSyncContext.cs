/*
 * Plain container bundling sync settings with custom links and their translations; it holds no
 * logic.
 */
using TelvoLia.SDK.DTO.Entities;

namespace TelvoLia.SDK.Synchronization.DataFlow
{
    public class SettingsSyncContext
    {
        public SyncSettings Settings { get; set; }
        
        public CustomLink[] CustomLinks { get; set; }
        
        public CustomLinkTranslation[] CustomLinksTranslations { get; set; }
    }
}
