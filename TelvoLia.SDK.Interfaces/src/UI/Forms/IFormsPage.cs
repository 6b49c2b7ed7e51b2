/*
 * A page contract that adds one call to refresh list filtering.
 */
using LanguageExt;

namespace TelvoLia.SDK.Interfaces.UI.Forms;

#nullable disable
public interface IFormsPage : IPage
{
  void UpdateFiltering();
}
