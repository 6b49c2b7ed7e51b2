/*
 * Keeps only the filter view models that have a selected value and turns each into a DTO. Each DTO
 * holds the column id, that column's type taken from the given map, and the selected value.
 */
using System.Collections.Generic;
using System.Linq;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.DataModels;
using TelvoLia.SDK.Interfaces.UI.Tasks;

namespace TelvoLia.SDK.UI.Builders
{
    public static class ManagedTaskReassignFilterBuilder
    {
        public static DataModelFilterValueDTO[] GetSelectedFilters(IEnumerable<IFilterViewModel> filters, IDictionary<long, BaseType> columnTypes)
        {
            // The map's indexer throws KeyNotFoundException when a selected filter's column id has
            // no type entry.
            return filters
                .Filter(a => a.SelectedValue != null)
                .Map(filter => new DataModelFilterValueDTO(filter.ColumnId, columnTypes[filter.ColumnId], filter.SelectedValue.Value))
                .ToArray();
        }
    }
}
