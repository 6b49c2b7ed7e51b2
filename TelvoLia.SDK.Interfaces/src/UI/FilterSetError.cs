/*
 * Error results for a filter set: no task definition, or some other failure.
 */
namespace TelvoLia.SDK.Interfaces.UI;

public abstract record FilterSetError;

public record FilterSetErrorNoTaskDefinition : FilterSetError;

public record FilterSetOtherError : FilterSetError;
