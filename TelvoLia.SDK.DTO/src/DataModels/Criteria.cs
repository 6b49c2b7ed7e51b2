/*
 * Immutable records that bundle contact and portal filters with optional paging and snapshot
 * values for a data model query.
 */
namespace TelvoLia.SDK.DTO.DataModels
{
    public record ContactDataModelFiltersDTO(object ContactFieldsFilteredBy, PortalDataModelFilterDTO[] PortalDataModelFilters);
    public record DataModelCriteriaDTO(ContactDataModelFiltersDTO Filters, long? Limit, long? Offset, long? SinceRespondentId, long? Snapshot);
}
