/*
 * Reads data models through the data layer and hands out one query processor. The processor is
 * built once in the constructor over the same data layer, so every caller shares that instance.
 * Lookups are by model and view id and yield at most one model.
 */
using LanguageExt;
using System.Threading;
using TelvoLia.SDK.Interfaces.DAL;
using TelvoLia.SDK.Interfaces.DataModels;
using TelvoLia.SDK.Interfaces.Services.DataModels;
using TelvoLia.SDK.DTO;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.Entities.DataModels;
using LanguageExt.Common;
using TelvoLia.Common.Extensions;
using TelvoLia.SDK.DataModels;

namespace TelvoLia.SDK.Core.Services.DataModels
{
    public class DataModelsService : IDataModelsService
    {
        private readonly IDataLayer _dal;
        private readonly IDataModelQueryProcessor _queryProcessor;

        public DataModelsService(IDataLayer dal)
        {
            _dal = dal;
            // Created here and not injected, so the processor always uses the same data layer as
            // this service's own lookups.
            _queryProcessor = new DataModelQueryProcessor(_dal);
        }

        public async Task<Option<DataModel>> GetDataModel(
            long modelId,
            long viewId,
            CancellationToken cancellationToken = default)
            => (await _dal
                .DataModels
                .GetManyAsync(
                    c => c.ModelId == modelId && c.ViewId == viewId, 
                    cancellationToken))
                .HeadOrNone(); 

        public IDataModelQueryProcessor GetDataModelQueryProcessor()
            => _queryProcessor;
    }
}
