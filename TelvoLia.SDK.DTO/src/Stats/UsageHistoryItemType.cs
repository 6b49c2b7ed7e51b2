/*
 * Two kinds of usage item. Form is zero and therefore the default.
 */
namespace TelvoLia.SDK.DTO.Stats
{
    public enum UsageHistoryItemType
    {
        Form,
        TaskDefinition,
    }
}
