/*
 * Generic pair of arrays, Exclude and Include, holding identifiers of type T.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record IdSet<T>(
    T[] Exclude, 
    T[] Include);
