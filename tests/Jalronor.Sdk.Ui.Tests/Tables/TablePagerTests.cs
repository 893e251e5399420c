/*
 * Renders the pager with a page size of 25 and sizes of 25 and 50, records each page it reports
 * through ValueChanged in _went, and drives its field, dropdown and Previous and Next buttons. The
 * Value passed in never changes, so the assertions show the pager stepping on from the page it
 * last reported.
 */
using Jalronor.Sdk.Ui.Components.Tables;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Tables;

public class TablePagerTests : KitTest
{
    private readonly List<TablePage> _went = [];

    private IRenderedComponent<TablePager> Pager(int number, long? total, bool minimum = false, bool more = false) =>
        Render<TablePager>(parameters => parameters
            .Add(pager => pager.Value, new TablePage { Number = number, Size = 25 })
            .Add(pager => pager.ValueChanged, page => _went.Add(page))
            .Add(pager => pager.Sizes, [25, 50])
            .Add(pager => pager.Total, total)
            .Add(pager => pager.TotalIsMinimum, minimum)
            .Add(pager => pager.HasMore, more));

    /// <summary>
    /// Page 3 holds rows 51 to 75. A total of 60 cuts the end to 60 unless that total is only a
    /// minimum, and an exact total of zero reads No rows.
    /// </summary>
    [Theory]
    [InlineData(3, 300L, false, "51–75 of 300")]
    [InlineData(3, 60L, false, "51–60 of 60")]
    [InlineData(3, 60L, true, "51–75 of more than 60")]
    [InlineData(1, 0L, false, "No rows")]
    [InlineData(1, 0L, true, "1–25 of more than 0")]
    public void TheRangeSaysWhichRowsThePageHolds(int number, long total, bool minimum, string range)
    {
        Assert.Equal(range, Pager(number, total, minimum).Find(".table-pager-range").TextContent);
    }

    [Fact]
    public void WithNoTotalThereIsNoRangeAndNoLastPage()
    {
        var pager = Pager(2, null, more: true);

        Assert.Empty(pager.FindAll(".table-pager-range"));
        Assert.Empty(pager.FindAll(".table-pager-last"));
        // Button 1 is Next, left enabled because HasMore says more rows follow even though there
        // is no total.
        Assert.False(pager.FindComponents<ToolbarButton>()[1].Instance.Disabled);
    }

    [Fact]
    public async Task ThePageFieldGoesOnEnterClampedToTheLastPageAndEscapeGivesTheTypingUp()
    {
        var pager = Pager(2, 300);
        var field = pager.FindComponent<TextField>();
        // 300 rows at 25 a page make 12 pages.
        Assert.Equal(("of 12", "Page number"), (pager.Find(".table-pager-last").TextContent, field.Instance.Label));

        await pager.InvokeAsync(() => field.Instance.ValueChanged.InvokeAsync("40"));
        await pager.InvokeAsync(() => field.Instance.OnKeyDown.InvokeAsync(new KeyboardEventArgs { Key = "Enter" }));
        await pager.InvokeAsync(() => field.Instance.ValueChanged.InvokeAsync("5"));
        await pager.InvokeAsync(() => field.Instance.OnKeyDown.InvokeAsync(new KeyboardEventArgs { Key = "Escape" }));
        await pager.InvokeAsync(() => field.Instance.OnKeyDown.InvokeAsync(new KeyboardEventArgs { Key = "Enter" }));

        // Only the first Enter reports a page, 40 clamped to 12. Escape drops the typed 5, so the
        // later Enter reports nothing and the field still shows 12.
        Assert.Equal([12], _went.Select(page => page.Number));
        Assert.Equal("12", field.Instance.Value);
    }

    [Fact]
    public async Task ANewPageSizeStartsAtTheFirstPage()
    {
        var pager = Pager(4, 300);

        await pager.InvokeAsync(() => pager.FindComponent<ToolbarDropdown>().Instance.ValueChanged.InvokeAsync("50"));

        // Changing the size while on page 4 reports page 1 at the new size, once.
        Assert.Equal(new TablePage { Number = 1, Size = 50 }, Assert.Single(_went));
        Assert.Equal("Rows per page", pager.FindComponent<ToolbarDropdown>().Instance.Label);
    }

    [Fact]
    public async Task PreviousAndNextStepAPageAndStopAtTheEnds()
    {
        var first = Pager(1, 50);
        var buttons = first.FindComponents<ToolbarButton>();
        Assert.Equal(("Previous", "Next"), (buttons[0].Instance.Label, buttons[1].Instance.Label));
        Assert.True(buttons[0].Instance.Disabled);

        await first.InvokeAsync(() => buttons[1].Instance.OnClick.InvokeAsync());
        await first.InvokeAsync(() => buttons[1].Instance.OnClick.InvokeAsync());
        await first.InvokeAsync(() => buttons[0].Instance.OnClick.InvokeAsync());

        // Fifty rows make two pages: the first Next reports 2, the second reports nothing because
        // the pager is already on the last page, and Previous goes back to 1.
        Assert.Equal([2, 1], _went.Select(page => page.Number));
        Assert.True(Pager(2, 50).FindComponents<ToolbarButton>()[1].Instance.Disabled);
    }
}
