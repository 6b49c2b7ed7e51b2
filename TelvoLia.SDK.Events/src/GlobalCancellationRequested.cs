/*
 * Empty positional record; every instance compares equal, so only its type distinguishes it.
 */
namespace TelvoLia.SDK.Events
{
    public record GlobalCancellationRequested();
}
