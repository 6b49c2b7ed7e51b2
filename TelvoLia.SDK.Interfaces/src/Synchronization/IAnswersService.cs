/*
 * Stores and reads response answers as strings keyed by an offline id. A read returns an Option,
 * so the answers may be absent.
 */
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.Synchronization
{
    public interface IAnswersService
    {
        Task<Option<string>> GetResponseAnswers(string offlineId);

        Task SetResponseAnswers(string offlineId, string answers);

        Task<IEnumerable<string>> GetResponseIdsWithNonEmptyAnswers();
    }
}
