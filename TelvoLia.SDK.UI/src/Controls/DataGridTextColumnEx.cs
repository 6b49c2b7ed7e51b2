/*
 * A DataGrid text column that carries extra settable data: a tag string, a custom-property flag
 * and definition, and a default width.
 */
using System.Windows.Controls;
using TelvoLia.SDK.DTO.Entities.Tasks;

namespace TelvoLia.SDK.UI.Controls
{
    public class DataGridTextColumnEx : DataGridTextColumn
    {
        public string Tag { get; set; }
        public bool IsCustomProperty { get; set; }
        public double DefaultWidth { get; set; }
        public TaskDefinitionCustomProperty TaskDefinitionCustomProperty { get; set; }

        public DataGridTextColumnEx()
        {
        }
    }
}
