/*
 * Asynchronously yields either a FilterSetError or an IFiltersSet, optionally skipping existing
 * filters.
 */
using System.Threading.Tasks;
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface ITaskFilterSet
{
  Task<Either<FilterSetError, IFiltersSet>> GetFilterSet(bool skipExistingFilters = false);
}
