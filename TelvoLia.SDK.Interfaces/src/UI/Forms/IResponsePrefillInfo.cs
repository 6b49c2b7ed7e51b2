/*
 * Holds a page index and a query string as read-only values.
 */
namespace TelvoLia.SDK.Interfaces.UI.Forms;

#nullable disable
public interface IResponsePrefillInfo
{
  int PageIndex { get; }
  string Query { get; }
}
