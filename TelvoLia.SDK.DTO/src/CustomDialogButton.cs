/*
 * Immutable record for one dialog button: its kind, text and default flag.
 */
namespace TelvoLia.SDK.DTO;

public record CustomDialogButton(
    CustomDialogButtonKind Kind,
    string Text,
    bool IsDefault);
