/*
 * Holds one readable and settable search phrase used as search context.
 */
namespace TelvoLia.SDK.Interfaces.Services;
public interface ISearchService
{
    string ContextSearchPhrase { get; set; }
}
