/*
 * Record bundling voting mode, answers, query, edit flag and task; SubVoting defaults to null.
 */
using TelvoLia.SDK.UI.Voting;
namespace TelvoLia.SDK.DTO
{
    public record VotingStartupParameters(VotingMode VotingMode,string Answers, string Query, bool EditAllowed, VotingTaskDTO TaskDTO, SubVotingParameters? SubVoting = null);
}
