using System.Collections.Generic;
using System.Windows.Controls;
using LanguageExt;
using TelvoLia.SDK.UI.Controls;

namespace TelvoLia.SDK.UI.Extensions
{
    public static class DataGridColumnsExtensions
    {
        /// <summary>
        /// A data column may grow at most to the grid's visible width; the fixed selector and alert
        /// columns keep their own limits. A grid not yet laid out (width 0) leaves them as they are.
        /// </summary>
        public static void UpdateColumnsMaxWidth(this IEnumerable<DataGridColumn> columns, double viewportWidth)
        {
            if (viewportWidth > 0)
                columns.OfType<DataGridTextColumnEx>().Iter(column => column.MaxWidth = viewportWidth);
        }
    }
}
