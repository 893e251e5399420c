/*
 * Renders the Tree component and checks what it reports to its host. Each callback parameter
 * appends a tagged string to _heard, and each test compares that list with the expected events.
 * Keyboard, click and context-menu tests drive the rendered markup. Drop, hover-opening and
 * viewport tests call Aim, DropAsync, RestAsync and ViewAsync directly through InvokeAsync. The
 * tests do not pass in new rows after an event, so the markup keeps showing the rows first given.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Components.Trees;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Tests.Trees;

public class TreeTests : KitTest
{
    /// <summary>
    /// With only a open, the rows are a, a1, a2, b, c. Gamma has a separator drawn above it.
    /// </summary>
    static readonly TreeItem[] Model =
    [
        new() { Key = "a", Label = "alpha", Children = [new() { Key = "a1", Label = "one" }, new() { Key = "a2", Label = "two" }] },
        new() { Key = "b", Label = "beta", Children = [new() { Key = "b1", Label = "bee" }] },
        new() { Key = "c", Label = "gamma", SeparatorBefore = true },
    ];

    readonly List<string> _heard = [];

    /// <summary>
    /// The default rows have branch a open. The more callback runs last, so a test can add
    /// parameters such as CanMove or ActivatesOnClick.
    /// </summary>
    IRenderedComponent<Tree> TreeOf(TreeRows? rows = null, string? selected = null, Action<ComponentParameterCollectionBuilder<Tree>>? more = null)
        => Render<Tree>(p =>
        {
            p.Add(t => t.Id, "t").Add(t => t.Label, "Files").Add(t => t.Selected, selected)
                .Add(t => t.Rows, rows ?? TreeRows.Of(Model, new HashSet<string> { "a" }))
                .Add(t => t.SelectedChanged, key => _heard.Add("select:" + key))
                .Add(t => t.ExpandedChanged, set => _heard.Add("expand:" + string.Join(",", set.Order())))
                .Add(t => t.OnActivate, key => _heard.Add("activate:" + key))
                .Add(t => t.OnMenu, menu => _heard.Add($"menu:{menu.Key}@{menu.Origin.ElementId}"))
                .Add(t => t.OnRemove, key => _heard.Add("remove:" + key))
                .Add(t => t.OnRename, key => _heard.Add("rename:" + key))
                .Add(t => t.OnFind, () => _heard.Add("find"))
                .Add(t => t.CheckedChanged, set => _heard.Add("check:" + string.Join(",", set.Order())))
                .Add(t => t.OnMove, move => _heard.Add($"move:{move.Key}>{move.Parent}@{move.Position}"));
            more?.Invoke(p);
        });

    /// <summary>
    /// Open-set events list the keys sorted and comma-joined, so "expand:" with nothing after it
    /// means every branch is closed.
    /// </summary>
    [Theory]
    [InlineData(null, "ArrowDown", "select:a")]
    [InlineData("a2", "ArrowDown", "select:b")]
    [InlineData("a", "ArrowRight", "select:a1")]
    [InlineData("a1", "ArrowLeft", "select:a")]
    [InlineData("a", "ArrowLeft", "expand:")]
    [InlineData("b", "ArrowRight", "expand:a,b")]
    [InlineData("a", "End", "select:c")]
    [InlineData("c", "Home", "select:a")]
    [InlineData("b", "*", "expand:a,b")]
    public void TheKeysBrowseTheTree(string? selected, string key, string heard)
    {
        // With no selection, ArrowDown lands on the first row. ArrowRight moves into the first
        // child of an open branch and opens a closed one. ArrowLeft moves from a child to its
        // parent and closes an open branch.
        TreeOf(selected: selected).Find(".tree").KeyDown(new KeyboardEventArgs { Key = key });

        Assert.Equal([heard], _heard);
    }

    [Fact]
    public void AClickSelectsAndTheChevronToggles()
    {
        var tree = TreeOf();
        tree.Find("#t-b").Click();
        // The chevron toggles without selecting. Branch a was open, so the chevron reports an
        // empty open set.
        tree.Find("#t-a .tree-node-chevron").Click();

        Assert.Equal(["select:b", "expand:"], _heard);
    }

    [Fact]
    public void CollapsingTheBranchHoldingTheCursorSelectsTheBranch()
    {
        // Selection moves to a before the collapse is reported, so the cursor is not left on a row
        // that becomes hidden.
        TreeOf(selected: "a1").Find("#t-a .tree-node-chevron").Click();

        Assert.Equal(["select:a", "expand:"], _heard);
    }

    [Fact]
    public void TheVirtualizedRowsAreDrawnWithTheSeparatorAndTheActiveRow()
    {
        var tree = TreeOf(selected: "a1");

        // Each row element id is the tree id, a dash and the item key.
        Assert.Equal(["t-a", "t-a1", "t-a2", "t-b", "t-c"], tree.FindAll("[role=treeitem]").Select(row => row.Id));
        Assert.Single(tree.FindAll(".tree-separator"));
        Assert.Equal("t-a1", tree.Find(".tree").GetAttribute("aria-activedescendant"));
        Assert.Equal("true", tree.Find("#t-a1").GetAttribute("aria-selected"));
    }

    /// <summary>
    /// Modifier 1 holds Shift and modifier 2 holds Ctrl. Enter and double-click activate a leaf but
    /// toggle a branch, which here closes the open branch a. The ContextMenu key with nothing
    /// selected reports an empty key anchored on the tree element itself.
    /// </summary>
    [Theory]
    [InlineData("a1", "Enter", 0, "activate:a1")]
    [InlineData("a", "Enter", 0, "expand:")]
    [InlineData("a1", "dblclick", 0, "activate:a1")]
    [InlineData("a", "dblclick", 0, "expand:")]
    [InlineData("a1", "Delete", 0, "remove:a1")]
    [InlineData("a1", "F2", 0, "rename:a1")]
    [InlineData("a1", "F10", 1, "menu:a1@t-a1")]
    [InlineData(null, "ContextMenu", 0, "menu:@t")]
    [InlineData("a1", "f", 2, "find")]
    public void ActivationAndCommandsReachTheHost(string? selected, string key, int modifier, string heard)
    {
        var tree = TreeOf(selected: selected);
        if (key == "dblclick")
            tree.Find($"#t-{selected}").DoubleClick();
        else
            tree.Find(".tree").KeyDown(new KeyboardEventArgs { Key = key, ShiftKey = modifier == 1, CtrlKey = modifier == 2 });

        Assert.Equal([heard], _heard);
    }

    [Fact]
    public void ABranchThatActivatesActivatesOnEnter()
    {
        // A branch marked Activates activates on Enter instead of toggling, even with an empty
        // child list.
        var rows = TreeRows.Of([new() { Key = "p", Label = "project", Activates = true, Children = [] }]);
        TreeOf(rows, "p").Find(".tree").KeyDown(new KeyboardEventArgs { Key = "Enter" });

        Assert.Equal(["activate:p"], _heard);
    }

    [Fact]
    public void AClickThatActivatesIsNotFollowedByASecondActivationOnTheDoubleClick()
    {
        var tree = TreeOf(more: p => p.Add(t => t.ActivatesOnClick, true));
        // Detail carries the click count. The first click selects and activates, and neither the
        // second click nor the double-click adds another activation.
        tree.Find("#t-a1").Click(new MouseEventArgs { Detail = 1 });
        tree.Find("#t-a1").Click(new MouseEventArgs { Detail = 2 });
        tree.Find("#t-a1").DoubleClick();

        Assert.Equal(["select:a1", "activate:a1"], _heard);
    }

    [Fact]
    public void TheMenuOfARowOrOfTheTreeOpensAtThePointer()
    {
        var tree = TreeOf();
        tree.Find("#t-b").ContextMenu(new MouseEventArgs { ClientX = 5, ClientY = 6 });
        tree.Find(".tree").ContextMenu(new MouseEventArgs());

        // A pointer menu selects its row and reports no element id as its origin. On the tree
        // background, the key is empty as well.
        Assert.Equal(["select:b", "menu:b@", "menu:@"], _heard);
    }

    [Fact]
    public void SpaceChecksEveryLeafUnderABranchAndTheBranchShowsMixed()
    {
        var rows = TreeRows.Of(Model, new HashSet<string> { "a" }, new HashSet<string> { "a1" });
        var tree = TreeOf(rows, "a");
        tree.Find(".tree").KeyDown(new KeyboardEventArgs { Key = " " });

        // Space on branch a ticks both its leaves. The rows passed in still tick only a1, so a
        // keeps showing mixed.
        Assert.Equal(["check:a1,a2"], _heard);
        Assert.Equal("mixed", tree.Find("#t-a").GetAttribute("aria-checked"));
        Assert.Equal("true", tree.Find(".tree").GetAttribute("data-check"));
    }

    /// <summary>
    /// Positions count among the new parent's children after the moved item is taken out. For
    /// example, a1 after a2 is position 1, dropping after the open branch a means first inside it,
    /// and a at the root end is 2, after b and c. Aim refuses the null cases: a1 placed where it
    /// already is, a into itself or its child, and anything inside the childless c.
    /// </summary>
    [Theory]
    [InlineData("a1", "a2", "after", "move:a1>a@1")]
    [InlineData("a2", "a1", "before", "move:a2>a@0")]
    [InlineData("a1", "b", "inside", "move:a1>b@1")]
    [InlineData("a2", "a", "after", "move:a2>a@0")]
    [InlineData("c", "a", "before", "move:c>@0")]
    [InlineData("a", null, "end", "move:a>@2")]
    [InlineData("a1", "a2", "before", null)]
    [InlineData("a", "a1", "before", null)]
    [InlineData("a", "a", "inside", null)]
    [InlineData("a1", "c", "inside", null)]
    public async Task ADropIsAMoveToItsPlaceAfterTheItemIsTakenOut(string key, string? target, string place, string? heard)
    {
        var tree = TreeOf();

        Assert.Equal(heard is not null, tree.Instance.Aim(key, target!, place));
        await tree.InvokeAsync(() => tree.Instance.DropAsync(key, target!, place));
        Assert.Equal(heard is null ? [] : [heard], _heard);
    }

    [Fact]
    public void CanMoveRefusesAMove()
    {
        var tree = TreeOf(more: p => p.Add(t => t.CanMove, move => move.Parent != "b"));

        Assert.False(tree.Instance.Aim("a1", "b", "inside"));
        Assert.True(tree.Instance.Aim("a1", "a2", "after"));
    }

    [Fact]
    public void AltArrowsMoveAmongTheSiblingsAndAnnounceIt()
    {
        var tree = TreeOf(selected: "a1");
        tree.Find(".tree").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", AltKey = true });
        tree.Find(".tree").KeyDown(new KeyboardEventArgs { Key = "ArrowUp", AltKey = true });

        // Only the first move is heard, because the rows passed in are unchanged, so a1 is still
        // first and has no earlier sibling. The announcement counts positions from 1.
        Assert.Equal(["move:a1>a@1"], _heard);
        Assert.Equal("one moved to position 2 of 2", tree.Find("[role=status]").TextContent);
    }

    [Fact]
    public async Task RestingOnAClosedBranchOpensIt()
    {
        var tree = TreeOf();
        // Resting on closed b opens it alongside a. Resting on a, which is already open, adds no
        // event.
        await tree.InvokeAsync(() => tree.Instance.RestAsync("b"));
        await tree.InvokeAsync(() => tree.Instance.RestAsync("a"));

        Assert.Equal(["expand:a,b"], _heard);
    }

    [Fact]
    public void ColumnsAndSharesAreDrawn()
    {
        var item = new TreeItem { Key = "x", Label = "audio", Share = 0.4567, Cells = new Dictionary<string, TreeCell> { ["lang"] = new() { Text = "eng" } } };
        var tree = TreeOf(TreeRows.Of([item], columns: [new() { Key = "lang", Label = "Language", Width = 40 }, new() { Key = "note", Label = "Note" }]));

        Assert.Equal("audio, eng", tree.Find("#t-x").GetAttribute("aria-label"));
        // Only a column with a Width gets an inline style.
        Assert.Equal(["width: 40px", null], tree.FindAll(".tree-node-cell").Select(cell => cell.GetAttribute("style")));
        Assert.Equal("eng", tree.Find(".tree-node-cell-text").TextContent);
        // Share is a 0 to 1 fraction drawn as a percentage with two decimals, so 0.4567 becomes
        // 45.67%.
        Assert.Equal("width: 45.67%", tree.Find(".tree-node-share-fill").GetAttribute("style"));
    }

    [Fact]
    public async Task TheVisibleRowsAreReportedSpacedAndTheRowsDrawnOnlyWhenTheyComeAndGo()
    {
        var seen = new List<string>();
        var drawn = new List<int>();
        var tree = TreeOf(more: p => p
            .Add(t => t.OnVisible, visible => seen.Add($"{visible.First}-{visible.Last}"))
            .Add(t => t.OnRowsDrawn, count => drawn.Add(count)));

        // The viewport watcher is started through JS interop when the tree first renders.
        JSInterop.VerifyInvoke("watch");
        // Line 4 is the separator above gamma, which is line 5 and row 4.
        await tree.InvokeAsync(() => tree.Instance.ViewAsync(2, 5));
        await tree.InvokeAsync(() => tree.Instance.ViewAsync(0, 1));
        Assert.Equal(["2-4"], seen);
        // The second is held until the interval has passed since the first.
        for (var waited = 0; seen.Count < 2 && waited < 40; waited++)
            await Task.Delay(50);
        Assert.Equal(["2-4", "0-1"], seen);

        tree.Render(p => p.Add(t => t.Rows, TreeRows.Empty));
        // Row counts are reported on the first draw (5) and again when the rows change to none.
        // They are not reported on each view change.
        Assert.Equal([5, 0], drawn);
    }
}
