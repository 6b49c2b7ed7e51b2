/*
 * Stores and reads per-response answer strings keyed by an offline id, through a repository of
 * ResponseAnswers rows. Reads and writes both locate the row with GetAnswersEntity, and a write
 * updates that row or inserts a new one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Synchronization;
using LanguageExt;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization;

public class AnswersService : IAnswersService
{
    private readonly IEntityRepository<ResponseAnswers> _repository;

    public AnswersService(IEntityRepository<ResponseAnswers> repository)
    {
        _repository = repository;
    }

    public async Task<Option<string>> GetResponseAnswers(string offlineId)
    {
        var answersEntity = await GetAnswersEntity(offlineId);
        // Yields None when no row exists or its Answers is null or empty, otherwise the row's
        // CompressedAnswers.
        return answersEntity.Match(entity =>
            string.IsNullOrEmpty(entity.Answers)
                ? None
                : Some(entity.CompressedAnswers),
            () => None);
    }

    public async Task<IEnumerable<string>> GetResponseIdsWithNonEmptyAnswers()
    {
        var entities = (await _repository.GetAllAsync())
            .Filter(entity => !string.IsNullOrEmpty(entity.Answers));

        return entities.Map(entity => entity.OfflineId);
    }

    public async Task SetResponseAnswers(string offlineId, string answers)
    {
        var answersEntity = await GetAnswersEntity(offlineId);
        // Matching on the Option picks update for an existing row or insert for a new one, and the
        // resulting task is awaited.
        await answersEntity.Match(
            async entity =>
            {
                entity.CompressedAnswers = answers;
                await _repository.UpdateAsync(entity);
            },
            async () => await _repository.InsertAsync(new ResponseAnswers(){
                OfflineId = offlineId, CompressedAnswers = answers})
        );
    }

    private async Task<Option<ResponseAnswers>> GetAnswersEntity(string offlineId)
    {
        // Doubling each double quote keeps the id inside the double-quoted literal of the query
        // below; for example a"b becomes a""b.
        var escapedOfflineId = offlineId?.Replace("\"", "\"\"");
        var entities = await _repository.GetManyAsyncTyped($@"select * from responses_answers where OfflineId = ""{escapedOfflineId}""");
        // Only the first matching row is used; no match yields None.
        return entities.HeadOrNone();
    }
}
