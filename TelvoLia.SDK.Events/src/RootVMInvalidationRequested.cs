/*
 * Signal record with no data; any two instances compare equal by value.
 */
namespace TelvoLia.SDK.Events;

public record RootVMInvalidationRequested;
