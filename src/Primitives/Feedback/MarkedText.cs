using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// Text with one part marked out.
/// </summary>
/// <remarks>
/// Only the part to mark is given. The text around it is whatever <see cref="Text"/> holds before and after that part, shown as it is
/// written, with nothing normalised. The part to mark is given as a <see cref="Range"/> and is read the way the BCL reads one, so an end may be
/// counted from the end of the text.
/// </remarks>
public sealed class MarkedText : ComponentBase
{
    /// <summary>The text, as it is to be shown.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>The part of the text to mark out; by default the <see cref="SearchMark">mark of the search</see>, or the text unmarked where there is none.</summary>
    [Parameter]
    public Range? Stretch { get; set; }

    [CascadingParameter]
    private SearchMark? Search { get; set; }

    private (string Head, string Stretch, string Tail)? Parts
    {
        get
        {
            // An explicit Stretch wins over the cascaded search mark, even where the mark has a
            // match.
            if ((Stretch ?? Search?.MarkOf(Text)) is not { } range)
                return null;

            // Offsets may count from the end; for a text of length 10, ^3..^0 gives 7..10.
            var start = range.Start.GetOffset(Text.Length);
            var end = range.End.GetOffset(Text.Length);
            // An empty or out-of-range stretch shows the text unmarked instead of throwing, for
            // example 4..2 or 0..20 on a 10-character text.
            if (start < 0 || end > Text.Length || end <= start)
                return null;

            return (Text[..start], Text[start..end], Text[end..]);
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Parts is { } parts)
        {
            builder.AddContent(0, parts.Head);
            builder.OpenElement(1, "mark");
            builder.AddAttribute(2, "class", "search-match");
            builder.AddContent(3, parts.Stretch);
            builder.CloseElement();
            builder.AddContent(4, parts.Tail);
            return;
        }

        builder.AddContent(5, Text);
    }
}
