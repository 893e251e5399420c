using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// The workspace column's items as they stand in the flex row — windows beside the editor,
/// or below it: each rendered by the caller, and between two items a <see cref="Splitter"/>
/// carrying the first one's width. The caller owns the widths and sets every window's
/// <see cref="ToolWindow.Size"/>; a resize is reported up against the current values, and
/// the neighbour's width falls by the difference, never falling below zero.
/// </summary>
public sealed class ToolWindowStack<TItem> : ComponentBase
{
    /// <summary>The items, in document order.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<TItem> Items { get; set; }

    /// <summary>The splitters' orientation.</summary>
    [Parameter] public SplitterOrientation Orientation { get; set; }

    /// <summary>The widths — one per item, by index.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<int> Shares { get; set; }

    /// <summary>The bounds each splitter resizes within, by the index of the item before it.</summary>
    [Parameter, EditorRequired] public required IReadOnlyList<SplitterLimits> Limits { get; set; }

    /// <summary>An item's element id — the one its window renders and its splitter controls.</summary>
    [Parameter, EditorRequired] public required Func<TItem, string> IdOf { get; set; }

    /// <summary>A splitter's name, from the items before and after it.</summary>
    [Parameter, EditorRequired] public required Func<TItem, TItem, string> LabelOf { get; set; }

    /// <summary>The variable each <see cref="Splitter"/> writes.</summary>
    [Parameter, EditorRequired] public required string Variable { get; set; }

    /// <summary>Hides every splitter.</summary>
    [Parameter] public bool Hidden { get; set; }

    /// <summary>Renders an item.</summary>
    [Parameter, EditorRequired] public required RenderFragment<TItem> ChildContent { get; set; }

    /// <summary>Asked when a splitter is dragged; the view sets the resizing item's <see cref="ToolWindow.Size"/> and the neighbour's by the difference.</summary>
    [Parameter] public EventCallback<ItemResized<TItem>> OnResize { get; set; }

    /// <summary>Handed to every splitter for its own area resizes.</summary>
    [Parameter] public EventCallback<int> OnAreaResize { get; set; }

    /// <summary>Reports a resize to the caller, joined with the two items it resized.</summary>
    Task ResizedAsync(int index, int size) => OnResize.InvokeAsync(new ItemResized<TItem>
    {
        Item = Items[index], Size = size,
        Neighbour = Items[index + 1],
        NeighbourSize = Math.Max(Shares[index] + Shares[index + 1] - size, 0),
    });

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shares and Limits are indexed by item position, so both must hold at least as many
        // entries as Items, or indexing throws.
        for (var at = 0; at < Items.Count; at++)
        {
            // Copied per iteration so each splitter's resize lambda captures its own index rather
            // than the shared loop variable.
            var index = at;
            var item = Items[index];
            // Sequence numbers repeat each iteration; the renderer diffs these siblings by
            // position, so reordering items rerenders rather than moves them.
            builder.AddContent(0, ChildContent(item));
            // N items yield N-1 splitters; an empty or single-item list renders none.
            if (index < Items.Count - 1)
            {
                var next = Items[index + 1];
                builder.OpenComponent<Splitter>(1);
                builder.AddComponentParameter(2, nameof(Splitter.Orientation), Orientation);
                builder.AddComponentParameter(3, nameof(Splitter.Side), SplitterSide.Before);
                builder.AddComponentParameter(4, nameof(Splitter.Hidden), Hidden);
                // The splitter shows and drags the width of the item before it; Limits[index]
                // bounds that same item.
                builder.AddComponentParameter(5, nameof(Splitter.Size), Shares[index]);
                builder.AddComponentParameter(6, nameof(Splitter.Limits), Limits[index]);
                builder.AddComponentParameter(7, nameof(Splitter.Controls), IdOf(item));
                builder.AddComponentParameter(8, nameof(Splitter.Variable), Variable);
                builder.AddComponentParameter(9, nameof(Splitter.Label), LabelOf(item, next));
                builder.AddComponentParameter(10, nameof(Splitter.OnResize), EventCallback.Factory.Create<int>(this,
                    size => ResizedAsync(index, size)));
                builder.AddComponentParameter(11, nameof(Splitter.OnAreaResize), OnAreaResize);
                builder.CloseComponent();
            }
        }
    }
}
