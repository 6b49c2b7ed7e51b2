/*
 * Immutable record of two required booleans for the native spinner and toolbar, with no defaults.
 */
namespace TelvoLia.SDK.DTO.Voting;

public record NativeVotingConfig(bool DoNotShowNativeSpinner, bool HideNativeToolbar);
