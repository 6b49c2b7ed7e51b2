/*
 * Looks up a data model by model and view id, yielding None when no model is found. It also hands
 * out the query processor used to run queries.
 */
namespace TelvoLia.SDK.Interfaces.Services.DataModels;

using LanguageExt;
using System.Threading;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.DataModels;
using TelvoLia.SDK.Interfaces.DataModels;

public interface IDataModelsService
{
    Task<Option<DataModel>> GetDataModel(long modelId, long viewId, CancellationToken cancellationToken = default);
    IDataModelQueryProcessor GetDataModelQueryProcessor();
}
