using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>
/// A cell on the window's status bar: a breadcrumb crumb or a widget.
/// </summary>
public sealed class StatusBarItem : ComponentBase
{
    /// <summary>
    /// The scope attribute that the component's scoped styles match on.
    /// </summary>
    const string Scope = "b-2ceo9v3s34";

    ElementReference _button;

    /// <summary>The visible words.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>Breadcrumb or widget; picks the cell's classes.</summary>
    [Parameter]
    public StatusBarItemKind Kind { get; set; }

    /// <summary>The id of the rendered element.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>An identifier for finding the item again in a browser test (entirely opaque to the control).
    /// Goes out as the data-key attribute.</summary>
    [Parameter]
    public string? Key { get; set; }

    /// <summary>When the cell opens a popup, whether it is open. Null for a cell that opens nothing.</summary>
    [Parameter]
    public bool? Expanded { get; set; }

    /// <summary>Runs when the cell is clicked, if it can be. Left out, the root is a <c>span</c>;
    /// given, it's a button, which <see cref="FocusAsync"/> can focus.</summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>The button, if the cell has one.</summary>
    public ElementReference? Element =>
        OnClick.HasDelegate ? _button : null;

    /// <summary>The class list: the kind's classes, plus the expanded class when <see cref="Expanded"/>
    /// is true.</summary>
    internal string Classes =>
        (Kind, Expanded ?? false) switch
        {
            (StatusBarItemKind.Breadcrumb, false) => "status-bar-item status-bar-breadcrumb",
            (StatusBarItemKind.Breadcrumb, true)  => "status-bar-item status-bar-breadcrumb status-bar-item-expanded",
            (_, false)                            => "status-bar-item status-bar-widget",
            _                                     => "status-bar-item status-bar-widget status-bar-item-expanded"
        };

    /// <inheritdoc cref="Primitives.Primitive.FocusAsync"/>
    public ValueTask FocusAsync()
    {
        // Without a click handler the root is a span with no focus target, so there is nothing to
        // focus.
        return OnClick.HasDelegate ? _button.FocusAsync() : ValueTask.CompletedTask;
    }

    /// <summary>
    /// Turns a tri-state into an ARIA value: null leaves the attribute off, otherwise "true" or
    /// "false".
    /// </summary>
    static string? Said(bool? state)
    {
        return state is null ? null : state.Value ? "true" : "false";
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both branches use distinct sequence numbers, so switching between button and span makes
        // the diff replace the element instead of patching it.
        if (OnClick.HasDelegate)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "data-key", Key);
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", Classes);
            // aria-haspopup goes out only for a cell that opens a popup, which is the same rule
            // that decides aria-expanded.
            builder.AddAttribute(5, "aria-haspopup", Expanded is null ? null : "true");
            builder.AddAttribute(6, "aria-expanded", Said(Expanded));
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.AddAttribute(8, Scope);
            builder.AddElementReferenceCapture(9, element => _button = element);
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "status-bar-item-text");
            builder.AddAttribute(12, Scope);
            builder.AddContent(13, Text);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "id", Id);
        builder.AddAttribute(16, "data-key", Key);
        builder.AddAttribute(17, "class", Classes);
        builder.AddAttribute(18, Scope);
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "status-bar-item-text");
        builder.AddAttribute(21, Scope);
        builder.AddContent(22, Text);
        builder.CloseElement();
        builder.CloseElement();
    }
}
