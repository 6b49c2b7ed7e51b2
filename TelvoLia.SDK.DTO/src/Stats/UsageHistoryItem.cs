using TelvoLia.SDK.DTO;

namespace TelvoLia.SDK.DTO.Stats;

/// <summary>
/// Used resource with the usage (modified) date.
/// </summary>
[DTOType(DTOCategory.Regular, GeneratorMode.Feature)]
public record UsageHistoryItem(
    /// <summary>
    /// Date of last usage of the item (modification, or Access date if the item was not modified).
    /// </summary>
    DateTime Date,
    /// <summary>
    /// Item type.
    /// </summary>
    UsageHistoryItemType ItemType,
    /// <summary>
    /// Item name.
    /// </summary>
    string Name,
    /// <summary>
    /// Id of the item.
    /// </summary>
    long ItemId);
