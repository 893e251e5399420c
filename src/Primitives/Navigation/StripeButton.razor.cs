using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>
/// A tool stripe button: an icon inside a tooltip, pressed while selected.
/// The badge marks a button whose content needs attention.
/// </summary>
public sealed class StripeButton : ComponentBase
{
    /// <summary>
    /// The scope attribute that the component's scoped styles match on; it also appears in the
    /// badge markup, which is built as raw text.
    /// </summary>
    const string Scope = "b-9d8k30vunh";

    ElementReference _button;

    /// <summary>Which symbol.</summary>
    [Parameter, EditorRequired]
    public required string Icon { get; set; }

    /// <summary>What it does; the tooltip text and the accessible name.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>Whether the button is selected; tints the icon and sets aria-pressed.</summary>
    [Parameter]
    public bool Selected { get; set; }

    /// <summary>Whether something in here wants the reader's attention; shows a dot on the button.</summary>
    [Parameter]
    public bool Badge { get; set; }

    /// <summary>Appended to <see cref="Label"/> when <see cref="Badge"/> is on, so assistive technology
    /// says what the dot says.</summary>
    [Parameter]
    public string? BadgeLabel { get; set; }

    /// <summary>Runs on a left click.</summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>Runs on a right click, cancelling the browser's own menu when set.</summary>
    [Parameter]
    public EventCallback<MouseEventArgs> OnMenu { get; set; }

    /// <summary>An identifier for finding the button again in a browser test (entirely opaque to the control).
    /// Goes out as the data-key attribute.</summary>
    [Parameter]
    public string? Key { get; set; }

    /// <summary>Extra attributes passed through to the button.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>Where the tooltip appears.</summary>
    [Parameter]
    public TooltipPlacement TooltipPlacement { get; set; } = TooltipPlacement.Right;

    /// <summary>
    /// The localizer that supplies the format for the label combined with the badge text.
    /// </summary>
    [Inject] IStringLocalizer<StripeButton> Text { get; set; } = default!;  // Set by injection.

    /// <summary>
    /// The badge text is added only when the badge is showing and has non-blank text; otherwise the
    /// accessible name is just the label.
    /// </summary>
    string Name =>
        Badge && !string.IsNullOrWhiteSpace(BadgeLabel)
            ? Text["StripeButton_NameWithBadge", Label, BadgeLabel]
            : Label;

    /// <inheritdoc cref="Primitives.Primitive.FocusAsync"/>
    public ValueTask FocusAsync()
    {
        return _button.FocusAsync();
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Tooltip>(0);
        builder.AddComponentParameter(1, "Text", Label);
        builder.AddComponentParameter(2, "Placement", TooltipPlacement);
        // The tooltip renders the button itself and passes in the target, whose DescribedBy links
        // the button to the tooltip text.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<TooltipTarget>)(target => inner =>
        {
            inner.OpenElement(4, "button");
            // Added first so that the attributes set after it override any matching keys the owner
            // passes.
            inner.AddMultipleAttributes(5, AdditionalAttributes);
            inner.AddAttribute(6, "data-key", Key);
            inner.AddAttribute(7, "type", "button");
            // An unselected button gets "stripe-button " with a trailing space.
            inner.AddAttribute(8, "class", "stripe-button " + (Selected ? "stripe-button-selected" : null));
            inner.AddAttribute(9, "aria-label", Name);
            inner.AddAttribute(10, "aria-describedby", target.DescribedBy);
            inner.AddAttribute(11, "aria-pressed", Selected ? "true" : "false");
            inner.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            inner.AddAttribute(13, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnMenu));
            // The browser's own menu is suppressed only when a right-click handler exists, so
            // buttons without one keep the native menu.
            inner.AddEventPreventDefaultAttribute(14, "oncontextmenu", OnMenu.HasDelegate);
            inner.AddAttribute(15, Scope);
            inner.AddElementReferenceCapture(16, element => _button = element);

            inner.OpenComponent<Icons.Icon>(17);
            inner.AddComponentParameter(18, "Name", Icon);
            inner.AddComponentParameter(19, "Size", IconSize.Medium);
            inner.AddComponentParameter(20, "Tinted", Selected);
            inner.CloseComponent();

            if (Badge)
                inner.AddMarkupContent(21, "<span class=\"stripe-button-badge\" aria-hidden=\"true\" " + Scope + "></span>");

            inner.CloseElement();
        }));
        builder.CloseComponent();
    }
}
