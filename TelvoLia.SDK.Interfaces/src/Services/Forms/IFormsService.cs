/*
 * Reads form definitions, checks whether a form may be used, and loads a form's resources and
 * native voting configuration. GetAllForms and GetForms both return form sequences under a
 * cancellation token.
 */
namespace TelvoLia.SDK.Interfaces.Services.Forms;

using LanguageExt;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.DTO.Voting;

public interface IFormsService
{
    Task<IEnumerable<Form>> GetAllForms(CancellationToken cancellationToken);

    Task<IEnumerable<Form>> GetForms(CancellationToken cancellationToken);

    Task<bool> IsFormAvailableForUsage(long formId, CancellationToken cancellationToken);

    Task<Option<Form>> GetForm(long formId);

    Task<IEnumerable<FormResource>> GetFormResources(long formId, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the id-only overload, this one selects a specific form version and can be cancelled.
    /// </summary>
    Task<Option<Form>> GetForm(long formId, string formVersion, CancellationToken cancellationToken);

    /// <summary>
    /// Voting configuration is likewise looked up per form version.
    /// </summary>
    Task<NativeVotingConfig> GetNativeVotingConfig(long formId, string formVersion, CancellationToken cancellationToken);
}
