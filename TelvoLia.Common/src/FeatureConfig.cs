/*
 * Implements IFeatureConfig with both flags fixed to false, so developer tools and PDF export stay
 * switched off.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.Common
{
    public class FeatureConfig : IFeatureConfig
    {
        public bool DevTools => false;
        public bool ExportToPDF => false;
    }
}
