/*
 * Declares the contract for one dashboard item view model. It holds read-only identity and
 * publication data, a settable address and back-button flag, a view command, and a dictionary of
 * found properties.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace TelvoLia.SDK.Interfaces.UI.Dashboards;

public interface IDashboardViewModel : IViewModelBase
{
  string HashId { get; }
  string Name { get; }
  string Author { get; }
  DateTimeOffset Published { get; }
  string LocalizedPublished { get; }
  Uri Address { get; set; }
  bool IsBackButtonVisible { get; set; }
  ICommand ViewCommand { get; }

  void InitSearchablePropertiesDictionary();
  IDictionary<string, string> FoundProperties { get; }
}
