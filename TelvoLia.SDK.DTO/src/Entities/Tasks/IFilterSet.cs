/*
 * A saved filter for a task definition. Its Id matches the one in IEntity, but it does not extend
 * IEntity.
 */
namespace TelvoLia.SDK.DTO.Entities.Tasks;

public interface IFilterSet
{
    public string FilterSet { get; set; }

    public long TaskDefinitionId { get; set; }

    public string Title { get; set; }

    public long Id { get; set; }
}
