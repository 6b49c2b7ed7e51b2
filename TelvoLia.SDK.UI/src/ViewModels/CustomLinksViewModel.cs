/*
 * Loads custom links from the service and exposes each one, built by the injected factory, as an
 * item view model in a thread-safe observable collection.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using LanguageExt;
using Serilog;
using TelvoLia.SDK.DTO;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.Services;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Collections;

namespace TelvoLia.SDK.UI.ViewModels
{
    public class CustomLinksViewModel : ViewModelBase, ICustomLinksViewModel
    {
        private readonly ICustomLinksService _customLinksService;
        private readonly CutomLinkFactory _customLinkFactory;

        protected override ILogger CreateLogger(ILogger parentLogger) => parentLogger;

        private readonly ThreadSafeObservableCollection<ICustomLinkViewModel> _items = new ThreadSafeObservableCollection<ICustomLinkViewModel>();

        public CustomLinksViewModel(IEventBus eventBus, IUserContext userContext, ILogger logger, ICustomLinksService customLinksService,
            CutomLinkFactory customLinkFactory) : base(eventBus, userContext, logger)
        {
            _customLinksService = customLinksService;
            _customLinkFactory = customLinkFactory;

            // Not awaited, so construction returns after the first await and Items fills in later.
            StartLoadingContent();
        }

        public ObservableCollection<ICustomLinkViewModel> Items => _items;

        public async Task StartLoadingContent()
        {
            // Clearing first makes a repeated call replace the list instead of appending to it.
            _items.Clear();

            // Each tuple's Item2 and Item1 are passed to CustomLinkInfo in that order, and the
            // result goes through the factory.
            _items.AddRange((await _customLinksService.GetCustomLinks(CancellationToken))
                .Map(a => _customLinkFactory(new CustomLinkInfo(a.Item2, a.Item1))));
        }
    }
}
