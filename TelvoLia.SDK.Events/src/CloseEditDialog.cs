/*
 * Positional record holding one boolean DialogResult; two instances are equal when the flags
 * match.
 */
namespace TelvoLia.SDK.Events
{
    public record CloseEditDialog(bool DialogResult) { }
}
