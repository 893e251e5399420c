using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>A single row of a tree.</summary>
/// <remarks>
/// Each row is its own component, so it is drawn again only when what it is drawn from changes.
/// What is drawn is the tree's to say.
/// </remarks>
internal sealed class TreeRowView : ComponentBase
{
    /// <summary>The tree this row is in.</summary>
    [Parameter, EditorRequired] public required Tree Owner { get; set; }
    /// <summary>The row this is for.</summary>
    [Parameter, EditorRequired] public required TreeRow Row { get; set; }
    /// <summary>Whether this row is the selected one.</summary>
    [Parameter] public bool Selected { get; set; }
    /// <summary>The name of the tree.</summary>
    [Parameter, EditorRequired] public required string TreeId { get; set; }
    /// <summary>Whether the tree's rows are checked at all.</summary>
    [Parameter] public bool Checks { get; set; }
    /// <summary>The columns the tree's rows are under, in the order they are.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<TreeColumn> Columns { get; set; }

    private bool _drawn;
    private TreeRow? _row;
    private bool _selected;
    private string? _treeId;
    private bool _checks;
    private IReadOnlyList<TreeColumn>? _columns;

    /// <summary>Whether there is something to draw at all – decided once per set of parameters, because what is drawn here depends on nothing else.</summary>
    private bool _changed;

    /// <inheritdoc/>
    /// <remarks>
    /// The row is drawn again only when it, its selection, the tree's name, whether rows are checked
    /// or the columns have changed since it was last drawn.
    /// </remarks>
    protected override void OnParametersSet()
    {
        // Columns are compared by reference, so a new list with the same columns still counts as a
        // change; the row is compared with Equals.
        _changed = !_drawn || !Row.Equals(_row) || Selected != _selected || TreeId != _treeId || Checks != _checks || !ReferenceEquals(Columns, _columns);
        // The first set of parameters always counts as changed, so the row is drawn at least once.
        _drawn = true;
        _row = Row;
        _selected = Selected;
        _treeId = TreeId;
        _checks = Checks;
        _columns = Columns;
    }

    /// <inheritdoc/>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // The tree is told only after the first draw of each row, not after later redraws.
        return firstRender ? Owner.RowDrawnAsync() : Task.CompletedTask;
    }

    /// <inheritdoc/>
    protected override bool ShouldRender() => _changed;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, Owner.Drawing(Row, Selected));
    }
}
