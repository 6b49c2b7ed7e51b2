/*
 * Record wrapping one boolean DialogResult; equality and hashing follow that single flag.
 */
namespace TelvoLia.SDK.Events
{
    public record FiltersDialogCloseRequested(bool DialogResult) {}
}
