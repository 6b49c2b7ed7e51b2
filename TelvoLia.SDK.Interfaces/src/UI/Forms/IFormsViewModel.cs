/*
 * Declares the contract for the forms list view model. It has a sorted collection of form view
 * models, four quick-filter flags with a reset call, an optional selected form with its responses,
 * and empty-view and empty-search flags. StartLoadContent defaults both selectFirst and
 * loadResponses to true. GetFormViewModel wraps a Form model and can mark it inactive.
 */
using System.Security;
using System.Threading.Tasks;
using LanguageExt;
using TelvoLia.SDK.DTO.Entities.Forms;
using TelvoLia.SDK.Interfaces.Services.Forms;

namespace TelvoLia.SDK.Interfaces.UI.Forms;

#nullable disable
public interface IFormsViewModel : IViewModelBase
{
  ISortedObservableCollection<IFormViewModel> Forms { get; }
  bool CompletedFilterApplied { get; set; }
  bool InProgressFilterApplied { get; set; }
  bool NotUploadedFilterApplied { get; set; }
  bool RecentFilterApplied { get; set; }
  bool RecentFilterVisibility { get; }
  bool NotUploadedFilterEnabled { get; }
  bool PlaceholderVisible { get; }
  Option<IFormViewModel> SelectedForm { get; set; }
  string FormsLabel { get; }
  ISortedObservableCollection<IResponseViewModel> SelectedFormResponses { get; }
  IGetMoreViewModel GetMoreViewModel { get; }
  bool ViewScroledToEnd { get; }
  bool IsEmptySearchResult { get; set; }
  bool IsEmptyView { get; set; }
  string EmptySearchResultLabel { get; }

  IFormViewModel GetFormViewModel(Form model, bool loadResponses, bool markAsInactive = false);
  Option<IFormViewModel> GetSelectedForm();
  Task RefreshData();
  Task StartLoadContent(bool selectFirst = true, bool loadResponses = true);
  void ResetQuckFilters();
  void ShowRecent();
}
