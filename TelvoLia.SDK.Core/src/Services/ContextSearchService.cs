/*
 * Declares an internal class with no members.
 */
namespace TelvoLia.SDK.Core.Services;

internal class ContextSearchService
{
}
