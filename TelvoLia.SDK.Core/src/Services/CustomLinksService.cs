/*
 * Returns the custom links, ordered by Id, each paired with its title in the language taken from
 * the current settings. Links whose Url is "PORTAL_LINK_LOGOUT" are left out. One translation
 * query starts per link, and the queries are awaited together through a shared WhenAll helper.
 */
using System.Threading;
using LanguageExt;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services;

namespace TelvoLia.SDK.Core.Services;

public class CustomLinksService : ICustomLinksService
{
    private readonly ISettingsService _settingsService;
    private readonly IEntityRepository<DTO.Entities.CustomLink> _linksRepository;
    private readonly IEntityRepository<DTO.Entities.CustomLinkTranslation> _translationsRepository;

    public CustomLinksService(
        ISettingsService settingsService, 
        IEntityRepository<DTO.Entities.CustomLink> linksRepository, 
        IEntityRepository<DTO.Entities.CustomLinkTranslation> translationsRepository)
    {
        _settingsService = settingsService;
        _linksRepository = linksRepository;
        _translationsRepository = translationsRepository;
    }

    public async Task<IEnumerable<(string Url, string Title)>> GetCustomLinks(CancellationToken cancellationToken = default)
    {
        var settings = await _settingsService.GetSettingsAsync();
        // Settings are read once before the lookups, so every title uses the same language.
        var links = (await _linksRepository.GetManyAsync(c => c.Url != "PORTAL_LINK_LOGOUT", cancellationToken)).OrderBy(c => c.Id);
        var result = links.Map(async c =>
        {
            string url = c.Url, title = await GetTranslation(c.LinkId, settings.Language, cancellationToken);
            return (url, title);
        });
        return await Common.Extensions.TaskExtensions.WhenAll(result, cancellationToken);
    }

    private async Task<string> GetTranslation(long linkId, string language, CancellationToken cancellationToken)
    {
        var translations = await _translationsRepository.GetManyAsync(
            translation => language == translation.Language && translation.CustomLinkId == linkId, cancellationToken);
        // The first matching translation wins when there are several; a link with none gets a null
        // title.
        return translations.FirstOrDefault()?.Value;
    }
}
