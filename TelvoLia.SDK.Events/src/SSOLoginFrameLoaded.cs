/*
 * Record carrying one Token string; instances with equal tokens compare equal.
 */
namespace TelvoLia.SDK.Events;

public record SSOLoginFrameLoaded(string Token);
