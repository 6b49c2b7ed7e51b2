/*
 * Declares UserContext, implementing IUserContext, with no members of its own.
 */
using TelvoLia.SDK.Interfaces;

namespace TelvoLia.SDK.Core;

public class UserContext : IUserContext
{
}
