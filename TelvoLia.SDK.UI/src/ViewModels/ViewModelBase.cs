/*
 * Base view model that keeps the user context passed to its contextless base and uses the given
 * logger unchanged.
 */
using Serilog;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;

namespace TelvoLia.SDK.UI.ViewModels;
public class ViewModelBase : ContextlessViewModelBase, IViewModelBase
{
    public ViewModelBase(IEventBus eventBus, IUserContext userContext, ILogger parrentLogger) : base(eventBus,parrentLogger, userContext)
    {
        UserContext = userContext;
    }

    public IUserContext UserContext { get; }
    
    protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;
}
