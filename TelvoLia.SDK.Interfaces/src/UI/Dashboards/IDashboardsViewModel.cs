/*
 * Declares the contract for the dashboards list view model. It has placeholder, connectivity and
 * empty-search flags, an observable collection of IDashboardViewModel items, asynchronous content
 * loading, a load command, and a hook that filters a WPF ListCollectionView.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace TelvoLia.SDK.Interfaces.UI.Dashboards;

public interface IDashboardsViewModel : IViewModelBase
{
  bool PlaceholderVisible { get; }
  bool HasDashboards { get; }
  bool InternetConnectionAvailable { get; }
  bool IsEmptySearchResult { get; set; }
  string EmptySearchResultLabel { get; }
  string DashboardsLabel { get; }
  ObservableCollection<IDashboardViewModel> Dashboards { get; }
  Task StartLoadContentAsync();
  void UpdatedFilteringOnView(ListCollectionView view);
  ICommand LoadDashboardCommand { get; }
}
