/*
 * Renders a radio input and its marked-up label inside a clickable label row, with an optional
 * hint block below them. A per-instance id links the input to the hint through aria-describedby. A
 * change event goes through SelectAsync, which raises OnSelect unless the button is disabled. The
 * component never sets Checked itself, so the parent must pass the new selection back in.
 */
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using HintComponent = Jalronor.Sdk.Ui.Primitives.Feedback.Hint;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// Represents a radio button - a selection indicator in a group where exactly one option can be chosen.
/// </summary>
public sealed class RadioButton : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every rendered element so the scoped stylesheet's
    /// selectors match them.
    /// </summary>
    private const string CssScope = "b-m4hfrwai5w";

    /// <summary>
    /// The GUID is formatted as 32 hex digits without hyphens and is fixed for the instance's
    /// lifetime, so HintId stays the same across re-renders.
    /// </summary>
    private readonly string _ownId = $"radio-button-{Guid.NewGuid():N}";
    /// <summary>
    /// Gets or sets the text shown next to the radio button.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required string Label
    {
        get;
        set;
    }
    [Parameter]
    public string? Hint
    {
        get;
        set;
    }
    [Parameter]
    [EditorRequired]
    public required string Name
    {
        get;
        set;
    }
    [Parameter]
    public bool Checked
    {
        get;
        set;
    }
    /// <summary>
    /// Gets a value indicating whether the action should be disabled.
    /// </summary>
    [Parameter]
    public bool Disabled
    {
        get;
        set;
    }
    [Parameter]
    public EventCallback OnSelect
    {
        get;
        set;
    }
    [Parameter]
    public string? Value
    {
        get;
        set;
    }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes
    {
        get;
        set;
    }

    /// <summary>
    /// Gets the unique identifier for the hint in the UI.
    /// </summary>
    private string HintId => _ownId + "-hint";
    /// <summary>
    /// Returns a completed task when disabled, so OnSelect is skipped. The change arguments are
    /// dropped, so listeners learn only that this option was chosen.
    /// </summary>
    private Task SelectAsync() => Disabled ? Task.CompletedTask : OnSelect.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When enabled, this concatenates null and yields "radio-button " with a trailing space.
        builder.AddAttribute(1, "class", "radio-button " + (Disabled ? "radio-button-disabled" : null));
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "radio-button-row");
        builder.AddAttribute(5, CssScope);

        builder.OpenElement(6, "input");
        // These are added first because later attributes of the same name win, so caller-supplied
        // class, type, name or checked values are overridden.
        builder.AddMultipleAttributes(7, AdditionalAttributes);
        builder.AddAttribute(8, "class", "radio-button-input");
        builder.AddAttribute(9, "type", "radio");
        builder.AddAttribute(10, "data-value", Value);
        builder.AddAttribute(11, "name", Name);
        builder.AddAttribute(12, "checked", Checked);
        builder.AddAttribute(13, "disabled", Disabled);
        builder.AddAttribute(14, "aria-checked", Checked ? "true" : "false");
        // Null omits the attribute, so it appears only when the hint element carrying HintId is
        // rendered below.
        builder.AddAttribute(15, "aria-describedby", Hint == null ? null : HintId);
        builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectAsync));
        builder.AddAttribute(17, CssScope);
        builder.CloseElement();

        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "radio-button-label");
        builder.AddAttribute(21, CssScope);
        builder.OpenComponent<MarkedText>(22);
        builder.AddComponentParameter(23, "Text", Label);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The sequence numbers stay fixed whether or not this branch runs, so the renderer's diff
        // can match elements between renders.
        if (Hint != null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "radio-button-hint");
            builder.AddAttribute(26, CssScope);
            builder.OpenComponent<HintComponent>(27);
            builder.AddComponentParameter(28, "Text", Hint);
            builder.AddComponentParameter(29, "id", HintId);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
