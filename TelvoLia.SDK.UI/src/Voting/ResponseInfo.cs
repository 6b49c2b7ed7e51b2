/*
 * Record that pairs a form with an optional online or offline response id.
 */
namespace TelvoLia.SDK.UI.Voting;

public record ResponseInfo(
    long? ResponseId,
    string? ResponseOfflineId,
    long FormId,
    string MasterRespondentOfflineId);
