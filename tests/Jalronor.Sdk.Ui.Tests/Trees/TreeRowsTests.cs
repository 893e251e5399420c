/*
 * Checks how TreeRows.Of flattens nested TreeItems into display rows. Children appear only under
 * branches whose keys are in the open set, and each row records its level, parent key and open
 * state. A branch's tick is rolled up from the leaves in the ticked set, and column definitions
 * build each row's name from its label and cell texts.
 */
using Jalronor.Sdk.Ui.Components.Trees;

namespace Jalronor.Sdk.Ui.Tests.Trees;

public class TreeRowsTests
{
    /// <summary>
    /// Makes a childless item whose key is also its label.
    /// </summary>
    static TreeItem Leaf(string key, bool uncheckable = false) => new() { Key = key, Label = key, Uncheckable = uncheckable };

    [Fact]
    public void OnlyTheOpenBranchesShowTheirRows()
    {
        var rows = TreeRows.Of(
            [new() { Key = "a", Label = "a", Children = [Leaf("a1"), new() { Key = "a2", Label = "a2", Children = [Leaf("a2x")] }] },
             new() { Key = "b", Label = "b", Children = [Leaf("b1")] }],
            new HashSet<string> { "a", "a2", "b1" });

        // b1 is in the open set, but its parent b is not, so b1 stays hidden.
        Assert.Equal(["a", "a1", "a2", "a2x", "b"], rows.Select(row => row.Key));
        Assert.Equal(-1, rows.IndexOf("b1"));
        // Roots are level 1, so a2x, two branches down, is level 3.
        Assert.Equal((3, "a2", true), (rows[3].Level, rows[3].ParentKey, rows[2].Open));
        Assert.Null(rows[0].ParentKey);
        Assert.False(rows[4].Open);
        Assert.Null(rows[0].Name);
    }

    [Theory]
    [InlineData("x1", null)]
    [InlineData("x1,x3", true)]
    [InlineData("x2", false)]
    public void ABranchIsTickedByItsCheckableLeaves(string ticked, bool? check)
    {
        var rows = TreeRows.Of(
            [new() { Key = "x", Label = "x", Children = [Leaf("x1"), Leaf("x2", uncheckable: true), Leaf("x3")] }],
            new HashSet<string> { "x" }, ticked.Split(',').ToHashSet());

        // x2 is uncheckable, so ticking it alone leaves x unticked. Ticking x1 and x3 together
        // makes x fully ticked, and ticking x1 alone makes it mixed (null).
        Assert.Equal(check, rows[0].Check);
        Assert.Equal([true, false, true], rows.Skip(1).Select(row => row.CanCheck));
    }

    [Fact]
    public void UnderAnUncheckableBranchNothingCanBeTickedAndEveryLeafCounts()
    {
        var rows = TreeRows.Of(
            [new() { Key = "y", Label = "y", Uncheckable = true, Children = [Leaf("y1")] }, new() { Key = "p", Label = "…", Placeholder = true }],
            new HashSet<string> { "y" }, new HashSet<string> { "y1" });

        // y1 counts toward y's tick even though nothing under y can be ticked.
        Assert.Equal((true, false), (rows[0].Check, rows[0].CanCheck));
        Assert.False(rows[1].CanCheck);
        Assert.False(rows[2].CanCheck);
    }

    [Fact]
    public void WithoutTicksNothingIsTickedAndWithColumnsTheNameJoinsTheCells()
    {
        var item = new TreeItem { Key = "x", Label = "audio", Cells = new Dictionary<string, TreeCell> { ["a"] = new() { Text = "" }, ["b"] = new() { Text = "eng" } } };
        var rows = TreeRows.Of([item], columns: [new() { Key = "a", Label = "A" }, new() { Key = "b", Label = "B" }, new() { Key = "c", Label = "C" }]);

        // The empty text under a and the missing cell c are left out of the joined name.
        Assert.Equal((false, "audio, eng"), (rows[0].Check, rows[0].Name));
    }
}
