/*
 * Positional record carrying a single boolean DialogResult, with value-based equality and a
 * generated deconstructor.
 */
namespace TelvoLia.SDK.Events
{
    public record CloseSaveFilterDialog(bool DialogResult) { }
}
