using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace TelvoLia.SDK.UI.Controls
{
    /// <summary>
    /// A TextBlock that UI automation always lists as a control element, also inside templates
    /// (where a plain TextBlock is hidden from the control view).
    /// </summary>
    public class AutomatableTextBlock : TextBlock
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new AutomatableTextBlockAutomationPeer(this);

        private class AutomatableTextBlockAutomationPeer(TextBlock owner) : TextBlockAutomationPeer(owner)
        {
            protected override bool IsControlElementCore() => true;
        }
    }
}
