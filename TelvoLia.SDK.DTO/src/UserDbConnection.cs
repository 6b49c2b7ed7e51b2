/*
 * Record passing an IDbConnection to the DisposableVal base through its constructor's lowercase
 * value parameter.
 */
namespace TelvoLia.SDK.DTO
{
    public record UserDbConnection(System.Data.IDbConnection value) : DisposableVal<System.Data.IDbConnection>(value);
}
