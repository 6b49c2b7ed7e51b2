/*
 * Two empty sealed classes; EntityRepositoryFactory uses a UserDBLockObject instance as its shared
 * lock.
 */
namespace TelvoLia.SDK.DAL;

public sealed class AccountDBLockObject
{
    public AccountDBLockObject()
    {
    }
}

public sealed class UserDBLockObject
{
    public UserDBLockObject()
    {
    }
}
