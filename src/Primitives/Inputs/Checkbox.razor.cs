using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// <para>
/// Tri-state checkbox: checked, unchecked, or indeterminate. It reports a toggle via
/// <see cref="CheckedChanged"/> and lets the owner decide what the value is.
/// </para>
/// <para>
/// The label is rendered through <see cref="MarkedText"/>; make sure the owner doesn't pass anything
/// untrusted.
/// </para>
/// </summary>
public sealed class Checkbox : ComponentBase, IAsyncDisposable
{
    /* Location of the module this component imports. */
    const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Checkbox.js";

    /// <summary>
    /// The scope attribute that the component's scoped styles match on.
    /// </summary>
    const string Scope = "b-ntrs7gh0oe";

    /// <summary>
    /// Unique per instance, so the label and hint ids built from it don't collide when many boxes
    /// share a page.
    /// </summary>
    readonly string _ownId = $"checkbox-{Guid.NewGuid():N}";
    readonly ScriptModule _module = new() { Path = TheModule };
    ElementReference _box;
    
    /// <summary>Whether the box is checked.</summary>
    [Parameter]
    public bool Checked { get; set; }

    /// <summary>Whether the box is in the mixed state; takes precedence over <see cref="Checked"/>.</summary>
    [Parameter]
    public bool Indeterminate { get; set; }
    
    /// <summary>Runs on a toggle with the new value: true from the mixed or unchecked state, false from
    /// the checked one.</summary>
    [Parameter]
    public EventCallback<bool> CheckedChanged { get; set; }
    /// <summary>
    /// Rendered visibly through MarkedText, or used as the aria-label when LabelHidden is on.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }
    
    /// <summary>Hides the visible label; the label still names the box, for assistive technology.</summary>
    [Parameter]
    public bool LabelHidden { get; set; }
    
    /// <summary>A hint under the box, linked to it as its description.</summary>
    [Parameter]
    public string? Hint { get; set; }

    /// <summary>The box's id; by default each instance owns its own, which keeps ids unique down an
    /// options list.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>Ignores clicks and keys and greys the box out.</summary>
    [Parameter]
    public bool Disabled { get; set; }
    
    /// <summary>Takes the box out of the tab order.</summary>
    [Parameter]
    public bool Unfocusable { get; set; }

    /// <summary>
    /// Adds the cell class; it can be combined with the disabled class.
    /// </summary>
    [Parameter]
    public bool Cell { get; set; }

    /// <summary>Extra attributes passed through to the box.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
    
    /// <inheritdoc cref="Primitives.Primitive.Script"/>
    [Inject] IJSRuntime Script { get; set; } = default!;    // Set by injection.
    
    /// <summary>
    /// Example: a disabled cell gets "checkbox-disabled checkbox-cell"; with neither flag this is
    /// empty and the root class is "checkbox ".
    /// </summary>
    internal string States =>
        Disabled
            ? Cell
                ? "checkbox-disabled checkbox-cell"
                : "checkbox-disabled"
            : Cell
                ? "checkbox-cell"
                : "";
    
    /// <summary>
    /// Indeterminate is checked first, so a mixed box never shows the checked style even if Checked
    /// is also true.
    /// </summary>
    string? BoxState
    {
        get
        {
            if (Indeterminate) return "checkbox-indeterminate";
            if (Checked) return "checkbox-checked";
            return null;
        }
    }
    
    /// <summary>
    /// Uses the same precedence as BoxState, so the ARIA state always matches what the box shows.
    /// </summary>
    string ReadOut
    {
        get
        {
            if (Indeterminate) return "mixed";
            if (Checked) return "true";
            return "false";
        }
    }
    
    /// <summary>
    /// Null leaves tabindex off entirely. A disabled box gets -1, so it can still be focused by
    /// script but is skipped when tabbing.
    /// </summary>
    string? TabIndex =>
        Unfocusable
            ? null
            : Disabled ? "-1" : "0";

    /// <summary>
    /// An owner-given Id replaces the generated one, and the label and hint ids follow it. Example:
    /// Id "opt" gives "opt-label" and "opt-hint".
    /// </summary>
    string BoxId => Id ?? _ownId;
    
    string LabelId => BoxId + "-label";
    
    string HintId => BoxId + "-hint";

    /// <inheritdoc cref="Primitives.Primitive.DisposeAsync"/>
    public ValueTask DisposeAsync()
    {
        // Passes the box reference so the module's "release" call can undo what "keep" set up on
        // it.
        return _module.DisposeAsync("release", _box);
    }

    /// <inheritdoc/>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only once, after the first render, because the box reference exists only then. If
        // the import fails, "keep" is skipped.
        if (firstRender && await _module.ImportAsync(Script))
            await _module.CallAsync("keep", _box);
    }

    /// <summary>Toggles the box unless it is disabled.</summary>
    Task TurnAsync()
    {
        // Reports the new value without changing it. From mixed or unchecked it is true, from
        // checked it is false, and the owner sets Checked.
        return Disabled ? Task.CompletedTask : CheckedChanged.InvokeAsync(Indeterminate || !Checked);
    }
    
    /// <summary>Toggles the box on the space key.</summary>
    Task PressAsync(KeyboardEventArgs key)
    {
        // Only the space key toggles the box. The handler doesn't prevent the browser's default,
        // so anything the page does with the space key still happens.
        return key.Key == " " ? TurnAsync() : Task.CompletedTask;
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "checkbox " + States);
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "checkbox-row");
        // The click handler sits on the row, so clicking the visible label toggles the box too.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TurnAsync));
        builder.AddAttribute(6, Scope);

        builder.OpenElement(7, "span");
        // Added first so that the component's own id, role and ARIA attributes override any
        // matching keys the owner passes.
        builder.AddMultipleAttributes(8, AdditionalAttributes);
        builder.AddAttribute(9, "id", BoxId);
        builder.AddAttribute(10, "class", "checkbox-box " + BoxState);
        builder.AddAttribute(11, "role", "checkbox");
        builder.AddAttribute(12, "tabindex", TabIndex);
        builder.AddAttribute(13, "aria-checked", ReadOut);
        builder.AddAttribute(14, "aria-disabled", Disabled ? "true" : null);
        // A hidden label names the box directly, while a visible one is referenced by id. Exactly
        // one of the two is set.
        builder.AddAttribute(15, "aria-label", LabelHidden ? Label : null);
        builder.AddAttribute(16, "aria-labelledby", LabelHidden ? null : LabelId);
        builder.AddAttribute(17, "aria-describedby", Hint is null ? null : HintId);
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
        builder.AddAttribute(19, Scope);
        builder.AddElementReferenceCapture(20, element => _box = element);

        if (Indeterminate)
        {
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "checkbox-mark");
            builder.AddAttribute(23, Scope);
            builder.OpenComponent<Icon>(24);
            builder.AddComponentParameter(25, "Name", "checkbox/indeterminate");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Checked)
        {
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "checkbox-mark");
            builder.AddAttribute(28, Scope);
            builder.OpenComponent<Icon>(29);
            builder.AddComponentParameter(30, "Name", "checkbox/checked");
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Leaving the label out when hidden keeps aria-labelledby from pointing at an element that
        // isn't there.
        if (!LabelHidden)
        {
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "id", LabelId);
            builder.AddAttribute(33, "class", "checkbox-label");
            builder.AddAttribute(34, Scope);
            builder.OpenComponent<MarkedText>(35);
            builder.AddComponentParameter(36, "Text", Label);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Hint is not null)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "checkbox-hint");
            builder.AddAttribute(39, Scope);
            builder.OpenComponent<Feedback.Hint>(40);
            builder.AddComponentParameter(41, "Text", Hint);
            builder.AddComponentParameter(42, "id", HintId);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
