/*
 * With params, callers list buttons inline, and omitting them gives an empty array.
 */
namespace TelvoLia.SDK.DTO;

public record CustomDialogRequest(
    string Title,
    string Message,
    params CustomDialogButton[] Buttons);
