/*
 * Tracks whether every page or a typed page range is chosen, and turns that choice into the set of
 * pages to use. Each setter calls InvalidateAll after storing its value, because
 * ExportButtonEnabled and SelectedPages have no backing fields. Both are recomputed from the
 * current fields whenever they are read. pageCount is fixed at construction and bounds both the
 * all-pages list and the range parsing.
 */
using System.Collections.Generic;
using TelvoLia.SDK.Interfaces;
using TelvoLia.SDK.Interfaces.UI;
using TelvoLia.SDK.UI.Utils;
using TelvoLia.SDK.UI.ViewModels;
using LanguageExt;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.UI.Voting;

public class PageSelectionViewModel(IEventBus eventBus, int pageCount)
    : AbstractViewModel(eventBus), IPageSelectionViewModel
{
    private readonly int _pageCount = pageCount;
    /// <summary>
    /// Starts true, so a new instance yields every page and enables export before any range is
    /// typed.
    /// </summary>
    private bool _allPagesSelected = true;
    private bool _pageRangeSelected = false;
    private string _pagesRange = string.Empty;

    public bool AllPagesSelected
    {
        get => _allPagesSelected;
        set
        {
            _allPagesSelected = value;
            InvalidateAll();
        }
    }

    public bool PageRangeSelected
    {
        get => _pageRangeSelected; 
        set
        {
            _pageRangeSelected = value;
            // Keeps the two options exclusive: choosing a range clears AllPagesSelected, and
            // clearing the range sets it back. Setting AllPagesSelected directly does not change
            // _pageRangeSelected.
            AllPagesSelected = !value;
            InvalidateAll();
        }
    }

    public string PagesRange
    {
        get => _pagesRange;
        set
        {
            _pagesRange = value;
            OnPropertyChanged(nameof(PagesRange));
            InvalidateAll();
        }
    }

    /// <summary>
    /// A range that fails IsRangeValid disables export unless all pages are chosen.
    /// </summary>
    public bool ExportButtonEnabled => AllPagesSelected || PageRangeUtils.IsRangeValid(PagesRange);

    public Option<IEnumerable<int>> SelectedPages
    {
        get
        {
            // Returns None only when all pages are not chosen and the text fails IsRangeValid. All
            // pages wins over any typed text: with AllPagesSelected true and an invalid
            // PagesRange, the result is still Some of every page up to _pageCount.
            return AllPagesSelected
                ? Some(PageRangeUtils.GetAllPages(_pageCount))
                : PageRangeUtils.IsRangeValid(PagesRange) ? Some(PageRangeUtils.ParseRanges(PagesRange, _pageCount)) : None;
        }
    }
}
