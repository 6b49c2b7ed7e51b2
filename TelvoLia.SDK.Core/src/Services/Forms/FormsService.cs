/*
 * Reads form definitions and form resources from two entity repositories, and builds a native
 * voting configuration from a JSON file held in per-form storage. Single-form lookups return an
 * Option of the first matching row, while GetForms reduces every form id to one representative
 * version. GetNativeVotingConfig chains resource lookup, storage lookup, file read and JSON
 * parsing, and falls back to a default config at each step that yields nothing.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.Services.Forms;

namespace TelvoLia.SDK.Core.Services.Forms;

public class FormsService : IFormsService
{
  private readonly IEntityRepository<Form> _formRepository;
  private readonly IEntityRepository<FormResource> _resourcesRepository;
  private readonly IStorageManager<IFileManager> _storageManager;

  public FormsService(
    IEntityRepository<Form> repository,
    IEntityRepository<FormResource> resourcesRepository,
    IStorageManager<IFileManager> storageManager)
  {
    _formRepository = repository;
    _resourcesRepository = resourcesRepository;
    _storageManager = storageManager;
  }

  public async Task<IEnumerable<Form>> GetAllForms(CancellationToken cancellationToken)
  {
    return await _formRepository.GetAllAsync(cancellationToken);
  }

  public async Task<Option<Form>> GetForm(long formId)
  {
    var formEntitiesOption = await _formRepository.GetManyAsync(c => c.FormId == formId);

    // HeadOrNone keeps only the first row, so when several versions share the id the result
    // follows the order the repository returns them in.
    return formEntitiesOption.HeadOrNone();
  }

  public async Task<Option<Form>> GetForm(long formId, string formVersion, CancellationToken cancellationToken)
  {
    var formEntitiesOption =
      await _formRepository.GetManyAsync(c => c.FormId == formId && c.Version == formVersion, cancellationToken);

    return formEntitiesOption.HeadOrNone();
  }

  public async Task<bool> IsFormAvailableForUsage(long formId, CancellationToken cancellationToken)
  {
    var formEntitiesOption =
      await _formRepository.GetManyAsync(c => c.FormId == formId && c.Status == FormStatus.Complete, cancellationToken);

    // Any Complete row for the id counts, whatever its version.
    return formEntitiesOption.HeadOrNone().IsSome;
  }

  public async Task<IEnumerable<Form>> GetForms(CancellationToken cancellationToken)
  {
    var entities =
      await _formRepository.GetManyAsync(c => c.TaskDefinitionBound == false,
        cancellationToken);

    // For each FormId, the Complete row with the highest Id wins, and if none is Complete the
    // highest Id of any status is taken. For example, rows Id 3 Draft and Id 2 Complete give Id 2,
    // while Id 3 Draft and Id 1 Draft give Id 3. A group is never empty, so the fallback is always
    // Some and the later ValueUnsafe cannot throw.
    return entities
      .GroupBy(form => form.FormId)
      .Select(group => group
        .Where(form => form.Status == FormStatus.Complete)
        .OrderByDescending(form => form.Id)
        .HeadOrNone()
        .Match(
          form => Option<Form>.Some(form),
          () => group.OrderByDescending(form => form.Id).HeadOrNone()))
      .Where(formOpt => formOpt.IsSome)
      .Select(formOpt => formOpt.ValueUnsafe())
      .ToArray();
  }

  public Task<IEnumerable<FormResource>> GetFormResources(long formId, CancellationToken cancellationToken)
  {
    return _resourcesRepository.GetManyAsync(resource => resource.FormId == formId, cancellationToken);
  }

  public async Task<NativeVotingConfig> GetNativeVotingConfig(long formId, string formVersion,
    CancellationToken cancellationToken)
  {
    // The path only has to contain the file name as a substring, and the first matching resource
    // is used.
    var resourceOption =
      (await _resourcesRepository.GetManyAsync(
        resource => resource.FormId == formId && resource.FormVersion == formVersion &&
                    resource.Path.Contains("nativeconfig.json")))
      .HeadOrNone();

    // Storage and file are both keyed as formId and version joined by an underscore, so form 12
    // version "1.0" uses "12_1.0".
    return await resourceOption.Match(
      async resource =>
        await _storageManager.GetStorage($"{formId}_{formVersion}")
          .MatchAsync(
            async fileManager =>
            {
              var configFileOption =
                await fileManager.GetFileAsByteArray($"{formId}_{formVersion}", resource.LocalPath, cancellationToken);

              return configFileOption.Match(
                data =>
                {
                  try
                  {
                    // Bytes are decoded with Encoding.Default, and any parse exception returns the
                    // default config instead of failing the call.
                    return JsonConvert.DeserializeObject<NativeVotingConfig>(
                      System.Text.Encoding.Default.GetString(data));
                  }
                  catch (Exception)
                  {
                    return GetDefaultNativeVotingConfig();
                  }
                },
                () => GetDefaultNativeVotingConfig());
            },
            () => GetDefaultNativeVotingConfig()),
      () => Task.FromResult(GetDefaultNativeVotingConfig()));
  }

  /// <summary>
  /// The fallback passes false for both constructor arguments.
  /// </summary>
  private static NativeVotingConfig GetDefaultNativeVotingConfig() => new(false, false);
}
