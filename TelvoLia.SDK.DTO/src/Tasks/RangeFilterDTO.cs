/*
 * Generic record holding a From bound and a To bound of any type T.
 */
namespace TelvoLia.SDK.DTO.Tasks;

public record RangeFilterDTO<T>(T From, T To);
