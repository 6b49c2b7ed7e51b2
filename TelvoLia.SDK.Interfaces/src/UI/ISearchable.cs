/*
 * Applies or clears a text search, and says whether search stays available during sync.
 */
namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface ISearchable
{
  void Apply(string text);
  void Clear();
  bool SearchAvailableDuringSync { get; }
}
