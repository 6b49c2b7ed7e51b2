/*
 * Record carrying one Username string; equality compares that string by value.
 */
namespace TelvoLia.SDK.Events;

public record SSOLoginErrorDialogRequested(string Username);
