/*
 * Immutable record of a page index and query string, compared by value across both fields.
 */
using TelvoLia.SDK.Interfaces.UI.Forms;

namespace TelvoLia.SDK.UI.ViewModels.Forms;

public record ResponsePrefillInfo(int PageIndex, string Query) : IResponsePrefillInfo;
