/*
 * Record pairing a sub-voting return reason with optional custom data and ResponseOfflineId.
 */
namespace TelvoLia.SDK.DTO
{
    public record SubVotingResult(SubVotingReturnReason Reason,string? CustomData, string? ResponseOfflineId);
}
