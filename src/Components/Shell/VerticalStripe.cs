using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>An activity stripe's side.</summary>
public enum StripeSide
{
    /// <summary>At the left — the default.</summary>
    Left,

    /// <summary>At the right.</summary>
    Right,
}

/// <summary>
/// A vertical activity stripe: a toolbar of tool-window buttons, moved through with roving
/// focus, with the host's <c>Bottom</c> content (theme toggler, status button) at its foot.
/// </summary>
public sealed class VerticalStripe : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured on render so the roving-focus script receives the toolbar element itself.
    /// </summary>
    ElementReference _row;
    /// <summary>
    /// Created lazily after the first render, when the element reference first exists; null until
    /// then, so disposing earlier does nothing.
    /// </summary>
    RovingFocus? _focus;

    /// <summary>The stripe's label — its landmark name, narrating what it collects.</summary>
    [Parameter, EditorRequired] public required string Label { get; set; }

    /// <summary>Which side the stripe stands at; the left by default.</summary>
    [Parameter] public StripeSide Side { get; set; }

    /// <summary>The icons — the window buttons, in edge order.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The foot — switchers that live with the stripe, not per window.</summary>
    [Parameter] public RenderFragment? Bottom { get; set; }

    /// <summary>
    /// Used only to build RovingFocus; no script runs during prerender, where after-render hooks do
    /// not fire.
    /// </summary>
    [Inject] IJSRuntime Script { get; set; } = null!;

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _focus?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <inheritdoc/>
    protected override Task OnAfterRenderAsync(bool firstRender) =>
        (_focus ??= new RovingFocus(Script)).RoveAsync(_row, "vertical");

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Right adds its modifier class; Left, the default, leaves the base class with a trailing
        // space.
        builder.AddAttribute(1, "class", "vertical-stripe " + (Side == StripeSide.Right ? "vertical-stripe-right" : null));
        builder.AddAttribute(2, "role", "toolbar");
        builder.AddAttribute(3, "aria-orientation", "vertical");
        builder.AddAttribute(4, "aria-label", Label);
        // The reference is the outer toolbar, so roving covers both the top buttons and the Bottom
        // content.
        builder.AddElementReferenceCapture(6, (value) => { _row = value; });
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "vertical-stripe-top");
        builder.AddContent(10, ChildContent);
        builder.CloseElement();
        if (Bottom is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "vertical-stripe-bottom");
            builder.AddContent(14, Bottom);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
