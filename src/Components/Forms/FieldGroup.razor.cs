using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>Arranges fields into one column whose labels share a width.</summary>
public sealed class FieldGroup : ComponentBase, IAsyncDisposable
{
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Forms/FieldGroup.js";

    /// <summary>The group's own element, the reference given to the layout script.</summary>
    private ElementReference _root;

    private IJSObjectReference? _module;

    /// <summary>Whether the module was last told to fill, so a render that changed nothing about that does not tell it again.</summary>
    private bool _laid;

    /// <summary>
    /// Set on disposal, so later Hold calls do nothing and an import that finishes late is
    /// released.
    /// </summary>
    private bool _disposed;

    /// <summary>The fields' children.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The space one label's column takes, as a CSS length, incompatible with the group being nested in another's.</summary>
    [Parameter] public string? LabelWidth { get; set; }

    /// <summary>The nearest group above this one in the component tree, which cascades itself.</summary>
    [CascadingParameter] private FieldGroup? Outer { get; set; }

    [Inject] private IJSRuntime Script { get; set; } = null!;

    /// <summary>The members currently filling.</summary>
    /// <remarks>A set rather than a count, so that a notification restating what was already seen cannot move the answer.</remarks>
    private readonly HashSet<object> _filling = [];

    /// <summary>Whether any member fills, so the group is styled to fill too.</summary>
    private bool Fills => _filling.Count > 0;

    private string Classes => Words.Join("field-group", Outer is null ? null : "field-group-nested", Fills ? "field-group-fill" : null);

    /// <summary>The label column's width as a custom property, or none unless this group sets one.</summary>
    private string? Style => LabelWidth is not null ? "--field-group-label-width: " + LabelWidth : null;

    /// <summary>Called by a member when it starts or stops filling.</summary>
    internal void Hold(object member, bool fills)
    {
        // A member disposing after the group is ignored, since the group will no longer render.
        if (_disposed) { return; }
        var before = Fills;
        if (fills) { _filling.Add(member); } else { _filling.Remove(member); }
        // Only a change from no fillers to some, or back, goes further; a second filler or one of
        // several leaving changes nothing outside.
        if (before == Fills) { return; }
        // A nested group counts as a member of the one around it, so a nest of any depth fills the same way.
        Outer?.Hold(this, Fills);
        StateHasChanged(); // Whether the size style is applied, and whether the module has anything left to undo, only a render settles.
    }

    /// <summary>Leaves the group around this one and releases the script module.</summary>
    public async ValueTask DisposeAsync()
    {
        // This group leaves the outer one before it is marked disposed, so the outer group drops
        // it from its own filling set.
        Outer?.Hold(this, false);
        _disposed = true;
        await ScriptModules.LetGoAsync(_module, null);
    }

    protected override void OnParametersSet()
    {
        if (Outer is not null && LabelWidth is not null)
        {
            // Nested groups take their label width from the outermost group, so a width set here
            // would split the shared column.
            throw new InvalidOperationException("A group of fields inside another was given LabelWidth, whereas the width of its labels is that of the outer group.");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module is imported only the first time a member fills, and it is called only when
        // the fill state has changed since it was last told.
        if (Fills == _laid) { return; }
        _laid = Fills;
        _module ??= await Script.InvokeAsync<IJSObjectReference>("import", TheModule);
        // The module is released again if disposal happened while it was being imported.
        if (_disposed) { await ScriptModules.LetGoAsync(_module, null); return; } // Torn down before it came back; releasing what was imported is all that is left of it.
        await _module.InvokeVoidAsync(_laid ? "fill" : "release", _root);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", Classes);
        builder.AddAttribute(2, "style", Style);
        builder.AddElementReferenceCapture(4, value => _root = value);
        builder.OpenComponent<CascadingValue<FieldGroup>>(5);
        builder.AddComponentParameter(6, nameof(CascadingValue<FieldGroup>.Value), this);
        // IsFixed is safe because the cascaded value is always this same instance, and it spares
        // members from re-rendering whenever the group does.
        builder.AddComponentParameter(7, nameof(CascadingValue<FieldGroup>.IsFixed), true);
        builder.AddComponentParameter(8, nameof(CascadingValue<FieldGroup>.ChildContent), (RenderFragment)(content => content.AddContent(9, ChildContent)));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
