/*
 * A common contract that gives entities a mutable long Id.
 */
namespace TelvoLia.SDK.DTO.Entities;

public interface IEntity
{
    long Id { get; set; }
}
