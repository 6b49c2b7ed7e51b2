/*
 * Parameterless record: every instance equals every other, so only its type carries meaning.
 */
namespace TelvoLia.SDK.Events;

public record FiltersDataLoaded();
