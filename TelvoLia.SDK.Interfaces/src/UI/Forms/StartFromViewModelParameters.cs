/*
 * Bundles the start form's items together with its recent items.
 */
using System.Collections.Generic;

namespace TelvoLia.SDK.Interfaces.UI.Forms;

public record StartFromViewModelParameters(
    IEnumerable<IStartFormItemViewModel> Items,
    IEnumerable<IStartFormItemViewModel> RecentItems);
