using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// The strip of one line beneath the menu line of a page, or of a window's frame, holding its tools under a label of its own.
///
/// <para>
/// There is no such thing in a HTML: a toolbar is a <c>div</c> with a <c>role</c>, and whatever it finds among its own children is
/// a number of rows. Which is exactly what gets prepared here, and amended on every render: nothing a button, a field or anything else
/// of the line's says is about the strip's shape, so nothing of the page's may be asked to know either.
///
/// <c>horizontal</c>, because a toolbar's motion is the one a reader of the line expects of it; and declared rather than trusted
/// to what the browser makes of 'toolbar', which is to wait its turn for an attribute to default.
/// </para>
/// </summary>
public sealed class Toolbar : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured at render and handed to the roving focus after every render. It holds no element
    /// until the first render has run.
    /// </summary>
    private ElementReference _row;

    private RovingFocus? _focus;

    /// <summary>Says what the strip is about, so that it stands under Tab among the rest of what the page can be told of.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>Which of the looks the strip is in; <see cref="ToolbarVariant.Plain"/> unless it stands on a header's line.</summary>
    [Parameter]
    public ToolbarVariant Variant { get; set; }

    /// <summary>The tools themselves, in the order the line reads in: <see cref="Primitives.Inputs.Button"/>s and <see cref="ToolbarMenu"/>s.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>A <see cref="ToolbarVariant.Header"/> strip takes the header's look.</summary>
    private string Classes =>
        Variant is ToolbarVariant.Header ? "toolbar toolbar-header" : "toolbar";

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    /// <summary>
    /// There is nothing to release when the toolbar is disposed before its first render has created
    /// the roving focus.
    /// </summary>
    public ValueTask DisposeAsync() => _focus?.DisposeAsync() ?? ValueTask.CompletedTask;

    // Made once, and then amended on every render.
    protected override Task OnAfterRenderAsync(bool firstRender) => (_focus ??= new(Script)).RoveAsync(_row, "horizontal");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Classes);
        // The role and the label sit on the one element that holds every tool, so the label names
        // the whole strip.
        builder.AddAttribute(2, "role", "toolbar");
        builder.AddAttribute(3, "aria-label", Label);
        builder.AddElementReferenceCapture(4, row => _row = row);
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
    }
}
