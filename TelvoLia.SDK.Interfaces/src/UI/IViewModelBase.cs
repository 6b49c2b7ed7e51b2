/*
 * Extends IContextlessViewModelBase with a single IUserContext property.
 */
using System.Data.Common;

namespace TelvoLia.SDK.Interfaces.UI;

#nullable disable
public interface IViewModelBase : IContextlessViewModelBase
{
  IUserContext UserContext { get; }
}
