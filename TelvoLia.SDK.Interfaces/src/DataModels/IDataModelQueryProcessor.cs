/*
 * Declares four asynchronous data-model query operations over a query and a storage id. Each
 * yields either an ErrorResponse on the left or a Response on the right.
 */
namespace TelvoLia.SDK.Interfaces.DataModels;

using LanguageExt;
using System.Threading.Tasks;
using TelvoLia.SDK.DTO.DataModels;

public interface IDataModelQueryProcessor
{
    /// <summary>
    /// Wrapping the query in Some&lt;DataModelQuery&gt; makes a null query fail when the argument
    /// is converted, before the method body runs.
    /// </summary>
    Task<Either<ErrorResponse, Response>> ProcessFiltersQuery(Some<DataModelQuery> query, string storageId);
    
    Task<Either<ErrorResponse, Response>> ProcessFinalSelectQuery(Some<DataModelQuery> query, string storageId);
    
    Task<Either<ErrorResponse, Response>> ProcessFullModelQuery(Some<DataModelQuery> query, string storageId);

    Task<Either<ErrorResponse, Response>> ProcessDirectDataModelLoadQuery(Some<DataModelQuery> query, string storageId);
}
