/*
 * Tests page-range validation and parsing for export, and the undo/redo behaviour of the edit
 * History, including how it returns the current and undone operations.
 */
using TelvoLia.SDK.UI.EditHistory;
using TelvoLia.SDK.UI.Utils;
using Xunit;

namespace TelvoLia.Tests;

public class UiLogicTests
{
    /// <summary>
    /// A minimal concrete Operation whose instances are pushed into History.
    /// </summary>
    private class Edit() : Operation(OperationType.VectorMarkup);

    [Fact]
    public void ExportPageRangeGivesEachExistingPageOnceInOrder()
    {
        Assert.True(PageRangeUtils.IsRangeValid("4-9,1-3,2"));
        // With 5 pages, 4-9 is cut to 4 and 5, and 1-3 and 2 merge with it without duplicates. The
        // result is sorted, giving 1 to 5.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, PageRangeUtils.ParseRanges("4-9,1-3,2", 5));
        // Page 7 lies beyond the 5 pages and is dropped; the rest are sorted.
        Assert.Equal(new[] { 2, 5 }, PageRangeUtils.ParseRanges("5,7,2", 5));
    }

    [Theory]
    [InlineData("")]
    [InlineData("3-1")]
    [InlineData("2-2")]
    [InlineData("1,,2")]
    [InlineData("1-2-3")]
    [InlineData("0,2")]
    [InlineData("1, 2")]
    public void MalformedPageRangesAreRejected(string range) => Assert.False(PageRangeUtils.IsRangeValid(range));

    [Fact]
    public void EditHistoryUndoesRedoesAndAnEditAfterUndoDropsTheRedoTail()
    {
        var history = new History();
        Operation first = new Edit(), second = new Edit(), third = new Edit();
        history.Add(first);
        history.Add(second);
        history.Add(third);

        // Undo returns the new current operation paired with the one it undid.
        Assert.Equal((Some(second), Some(third)), history.Undo());
        Assert.Equal(Some(third), history.Redo());
        history.Undo();
        history.Undo();
        Assert.Equal(Some(first), history.CurrentOperation);
        Assert.True(history.CanRedo());

        var replacement = new Edit();
        // Adding after two undos discards second and third, so the history holds first and the
        // replacement.
        history.Add(replacement);
        Assert.Equal(2, history.Count);
        Assert.Equal(Some<Operation>(replacement), history[1]);
        Assert.False(history.CanRedo());
    }

    [Fact]
    public void UndoingTheFirstEditLeavesNoneAndRedoStartsAgainAtTheHead()
    {
        var history = new History();
        Operation only = new Edit();
        history.Add(only);

        // Undoing the only edit leaves no current operation. A further undo returns None twice,
        // and Redo brings back the head.
        Assert.Equal((Option<Operation>.None, Some(only)), history.Undo());
        Assert.False(history.CanUndo());
        Assert.Equal((Option<Operation>.None, Option<Operation>.None), history.Undo());
        Assert.Equal(Some(only), history.Redo());
        Assert.False(history.CanRedo());
    }
}
