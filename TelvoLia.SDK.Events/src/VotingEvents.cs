/*
 * Voting events: a save-and-exit request, and an attachment-open request whose thumbnail URL may
 * be null.
 */
namespace TelvoLia.SDK.Events;

public record VotingSaveAndExitRequested;

public record VotingOpenAttachRequested(string? ThumbnailUrl);
