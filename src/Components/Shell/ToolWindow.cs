using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Globalization;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// A dockable tool window — the unit of the IDE shell. It presents a titled header with its
/// view tabs and actions, an optional row of state controls beneath it, and a content area
/// that fills the space below.
/// </summary>
public sealed class ToolWindow : ComponentBase, IHandleEvent
{
    /// <summary>
    /// Captured from the options button's render so FocusOptionsAsync can reach it; null until
    /// then, and kept past the button's removal, so focusing looks at OnOptions and does nothing
    /// while it has no delegate.
    /// </summary>
    ToolbarButton? _options;

    /// <summary>Stable identity of the window, rendered as its element id.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>
    /// The window's name: its header title and its landmark label.
    /// </summary>
    [Parameter, EditorRequired] public required string Title { get; set; }

    /// <summary>
    /// Whether the leading name is the lead view's <see cref="Tabs"/> tab instead of a
    /// header title; ignored while there are no tabs.
    /// </summary>
    [Parameter] public bool TitleHidden { get; set; }

    /// <summary>Which edge the window docks to — picks its placement class.</summary>
    [Parameter] public ToolWindowPlacement Placement { get; set; }

    /// <summary>
    /// The size the window contributes along its placement axis, in pixels, handed to the
    /// stylesheet as <c>--tool-window-size</c>.
    /// </summary>
    [Parameter] public int? Size { get; set; }

    /// <summary>Keeps the window out of the layout without removing it — a closed window.</summary>
    [Parameter] public bool Hidden { get; set; }

    /// <summary>Whether the window currently maximises onto its own edge.</summary>
    [Parameter] public bool Maximized { get; set; }

    /// <summary>
    /// Whether the content area scrolls itself rather than handing that to the document
    /// host — a terminal or the status bar, which both stream unbounded rows.
    /// </summary>
    [Parameter] public bool ScrollsItself { get; set; }

    /// <summary>The window's views as a tablist.</summary>
    [Parameter] public RenderFragment? Tabs { get; set; }

    /// <summary>The lead view's buttons, at the header's right — each a <see cref="ToolbarButton"/>.</summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>
    /// The window's state controls — filters and their options, or a terminal's output
    /// navigation — rendered as a row of <see cref="ToolbarButton"/>s between the header and
    /// the content when given, and absent when not, which sheds it entirely.
    /// </summary>
    [Parameter] public RenderFragment? Toolbar { get; set; }

    /// <summary>
    /// Asked when the options button is pressed; the button renders while handled, and the
    /// window's <see cref="Id"/> names it — see <see cref="OptionsId"/>.
    /// </summary>
    [Parameter] public EventCallback OnOptions { get; set; }

    /// <summary>
    /// Asked when the hide button is pressed; the button renders while handled.
    /// </summary>
    [Parameter] public EventCallback OnHide { get; set; }

    /// <summary>
    /// Asked when the header is double-clicked outside its actions.
    /// </summary>
    [Parameter] public EventCallback OnHeaderDoubleClick { get; set; }

    /// <summary>
    /// Asked when a press of <c>Escape</c> lands anywhere within the window — its own
    /// header or controls, or the content and its tools, since presses bubble from them
    /// through the window's node in the tree. The host decides what escape means and
    /// restores focus itself, as it does for the press away from a window.
    /// </summary>
    [Parameter] public EventCallback OnEscape { get; set; }

    /// <summary>The content below the header — a view, a terminal, a result.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The element id of the options button, for the button to name itself with and for
    /// whatever opens a surface from it to name itself and restore focus to — both sides
    /// ask this one spelling.
    /// </summary>
    public string? OptionsId => Id is not null ? OptionsIdOf(Id) : null;

    /// <inheritdoc/>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem item, object? arg) => item.InvokeAsync(arg);

    /// <summary>
    /// The element id of window <paramref name="id"/>'s options button — the name the
    /// button and its opener share.
    /// </summary>
    public static string OptionsIdOf(string id) => $"{id}-options";

    /// <summary>
    /// Moves focus to the options button — the surface opened from it restores focus here
    /// when its content is gone, standing in for the press that opened it.
    /// </summary>
    public ValueTask FocusOptionsAsync() => (OnOptions.HasDelegate ? _options?.FocusAsync() : null) ?? ValueTask.CompletedTask;

    /// <summary>
    /// Supplies the options and hide labels, looked up by key on every render so a culture change
    /// shows on the next draw.
    /// </summary>
    [Inject] IStringLocalizer<ToolWindow> Text { get; set; } = null!;

    /// <summary>
    /// Any placement other than Right or Bottom, including an undefined enum value, falls back to
    /// the left class.
    /// </summary>
    string PlacementClass => Placement switch
    {
        ToolWindowPlacement.Right => "tool-window-right",
        ToolWindowPlacement.Bottom => "tool-window-bottom",
        _ => "tool-window-left",
    };

    /// <summary>The size as a custom property for the stylesheet, or nothing while unset.</summary>
    string? SizeStyle => Size is not null
        ? $"--tool-window-size: {Size.Value.ToString(CultureInfo.InvariantCulture)}px"
        : null;

    /// <summary>
    /// Only Escape is forwarded, and only when the host handles it; every other key, and Escape
    /// with no handler, completes without invoking anything.
    /// </summary>
    Task PressAsync(KeyboardEventArgs key) => key.Key == "Escape" && OnEscape.HasDelegate
        ? OnEscape.InvokeAsync() : Task.CompletedTask;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", Id);
        // The trailing null concatenates as an empty string, so a window that is not maximised
        // carries a trailing space in its class rather than a stray word.
        builder.AddAttribute(2, "class", "tool-window " + PlacementClass + " " + (Maximized ? "tool-window-maximized" : null));
        // A null style leaves the attribute off entirely, so the stylesheet's own default size
        // applies while Size is unset.
        builder.AddAttribute(3, "style", SizeStyle);
        builder.AddAttribute(4, "aria-label", Title);
        // A false boolean attribute is omitted from the element, so only a closed window carries
        // hidden.
        builder.AddAttribute(5, "hidden", Hidden);
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "tool-window-header");
        // Bound for every window; an unset callback invokes nothing, so double-clicks are harmless
        // without a host handler.
        builder.AddAttribute(10, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnHeaderDoubleClick));
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "tool-window-heading");
        // The h2 title is dropped only when both TitleHidden is set and tabs exist; with no tabs
        // the title always shows, so the window is never left without a visible name.
        if (!TitleHidden || Tabs is null)
        {
            builder.OpenElement(15, "h2");
            builder.AddAttribute(16, "class", "tool-window-title");
            builder.AddContent(18, Title);
            builder.CloseElement();
        }
        builder.AddContent(19, Tabs);
        builder.CloseElement();
        // The actions container renders only when it would hold something, so a window with no
        // actions, options or hide handler sheds the empty box.
        if (Actions is not null || OnOptions.HasDelegate || OnHide.HasDelegate)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "tool-window-actions");
            // Stops a double-click on an action from bubbling to the header, which would otherwise
            // also fire OnHeaderDoubleClick.
            builder.AddEventStopPropagationAttribute(22, "ondblclick", true);
            builder.AddContent(24, Actions);
            if (OnOptions.HasDelegate)
            {
                builder.OpenElement(25, "span");
                // The span takes OptionsIdOf(Id) so a surface opened from the button can find it
                // by that id; with no Id the attribute is null and omitted.
                builder.AddAttribute(26, "id", OptionsId);
                builder.AddAttribute(27, "class", "tool-window-options");
                builder.OpenComponent<ToolbarButton>(29);
                builder.AddComponentParameter(30, nameof(ToolbarButton.Icon), "general/moreVertical");
                builder.AddComponentParameter(31, nameof(ToolbarButton.Label), Text["ToolWindow_Options"].Value);
                builder.AddComponentParameter(32, nameof(ToolbarButton.TooltipPlacement), TooltipPlacement.BelowEnd);
                builder.AddComponentParameter(33, nameof(ToolbarButton.OnClick), EventCallback.Factory.Create(this, OnOptions));
                // Reassigned on each render of the button, so the reference follows the live
                // component.
                builder.AddComponentReferenceCapture(34, (value) => { _options = (ToolbarButton)value; });
                builder.CloseComponent();
                builder.CloseElement();
            }
            if (OnHide.HasDelegate)
            {
                builder.OpenComponent<ToolbarButton>(35);
                builder.AddComponentParameter(36, nameof(ToolbarButton.Icon), "general/hide");
                builder.AddComponentParameter(37, nameof(ToolbarButton.Label), Text["ToolWindow_Hide"].Value);
                builder.AddComponentParameter(38, nameof(ToolbarButton.TooltipPlacement), TooltipPlacement.BelowEnd);
                builder.AddComponentParameter(39, nameof(ToolbarButton.OnClick), EventCallback.Factory.Create(this, OnHide));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        // With no toolbar fragment the whole row is skipped, leaving no empty strip between header
        // and content.
        if (Toolbar is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "tool-window-toolbar");
            builder.AddContent(43, Toolbar);
            builder.CloseElement();
        }
        builder.OpenElement(44, "div");
        // Same trailing-space pattern as the section class; the own-scroll class is added only
        // when ScrollsItself is set.
        builder.AddAttribute(45, "class", "tool-window-content " + (ScrollsItself ? "tool-window-content-own-scroll" : null));
        builder.AddContent(47, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}
