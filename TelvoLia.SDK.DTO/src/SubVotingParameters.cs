using LanguageExt;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.DTO
{
    /// <summary>
    /// What a sub-form voting is started with, and the way its result goes back to the master voting.
    /// </summary>
    public class SubVotingParameters(string? configJson, int pageIndex, bool readOnly, string? masterResponseOfflineId, Action<SubVotingResult> returnToMaster)
    {
        public Option<string> ConfigJson { get; } = Optional(configJson);
        public int PageIndex { get; } = pageIndex;
        public bool ReadOnly { get; } = readOnly;
        public Option<string> MasterResponseOfflineId { get; } = Optional(masterResponseOfflineId);

        public void ReturnToMaster(SubVotingResult result) => returnToMaster(result);
    }
}
