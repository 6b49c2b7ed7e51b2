/*
 * A value bound to a column id. GetValue returns object, so value types are boxed.
 */
namespace TelvoLia.SDK.DTO.Entities.DataModels;

public interface IDataModelValue
{
    long ColumnId {get;set;}

    object GetValue();
}
