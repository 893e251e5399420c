using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// One field, one label, with the content behind it: the label now
/// owns its row, on a column grid that holds the label and the control at one
/// width each and lets longer markup run down, so there is no column left for a
/// group to compute. The pair is the vertical unit, spread over the full width a
/// group stretches it to; the markup follows. The label brings the accent rail
/// on the left of the content, and the content drops it by its own width when
/// the label carries none.
/// </summary>
/// <remarks>
/// MARKUP. Inside <c>ChildContent</c> goes the markup that takes the input's place
/// and <c>sdk-labelled-input-field</c> on it. Whatever the input takes from the row
/// is its own, so it still brings its own accent rail. Over a group the
/// markup takes the column width the row's other cells leave it: a pair put in a
/// group lets its children bring <c>sdk-labelled-input-indent</c> where they take
/// the row's room for granted.
/// </remarks>
public sealed partial class LabelledInput : ComponentBase, IAsyncDisposable
{
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Forms/LabelledInput.razor.js";

    private ElementReference _label;
    private IJSObjectReference? _module;
    private bool _disposed;

    /// <summary>The label of the control, marked with the access keys like a toolbar button's.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>
    /// Which control the label stands over, unless the element is handed down instead.
    /// A control taken from the content, or a selector for the markup to find by.
    /// </summary>
    [Parameter]
    public string? For { get; set; }

    /// <summary>
    /// An indent set against the label and the rail, for the controls that sit a rung
    /// back from the rest: a dimension's units and its colours.
    /// </summary>
    [Parameter]
    public bool Indented { get; set; }

    /// <summary>Whether the pair fills the width of its row; a group it sits in is told so.</summary>
    [Parameter]
    public bool Fill { get; set; }

    /// <summary>The markup, which sits over the pair's remaining width.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>The row groups the pairs laid down in turns, which may sit next to a pair of fields.</summary>
    [CascadingParameter]
    private FieldGroup? Group { get; set; }

    private string Classes => Words.Join("labelled-input", PairModifier, Fill ? "labelled-input-fill" : null);

    [Inject]
    private IJSRuntime Script { get; set; } = default!;

    public async ValueTask DisposeAsync()
    {
        // Withdraws this pair's fill from the group before anything else, so a group never counts
        // a pair that has gone.
        Group?.Hold(this, false);
        // Set before the await, so an import still in flight sees it and releases its own module.
        _disposed = true;
        await ScriptModules.LetGoAsync(_module, "detach", _label);
    }

    protected override void OnParametersSet()
    {
        // Tells the group whether this pair fills its row.
        Group?.Hold(this, Fill);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The script is imported once, on the first render, and only when a target is named;
        // without For, _module stays null for the component's life.
        if (!firstRender || For is null)
        {
            return;
        }

        // Only an import that fails after disposal is swallowed; a failure while the component is
        // still live propagates to the renderer.
        try
        {
            _module = await Script.InvokeAsync<IJSObjectReference>("import", TheModule);
        }
        catch when (_disposed)
        {
            return;
        }

        // Disposal ran while the import was pending. DisposeAsync read _module before it was
        // assigned, so only this branch can let go of the module just imported.
        if (_disposed)
        {
            await ScriptModules.LetGoAsync(_module);
            return;
        }

        await _module.InvokeVoidAsync("attach", _label);
    }

    /// <summary>
    /// A group takes precedence over Indented: a grouped pair never gets the indented modifier,
    /// whatever Indented says.
    /// </summary>
    private string? PairModifier => (Group, Indented) switch
    {
        (not null, _) => "labelled-input-grouped",
        (null, true) => "labelled-input-indented",
        _ => null
    };

    /// <summary>
    /// Follows the same rule as PairModifier: the label is indented only outside a group.
    /// </summary>
    private string LabelClasses =>
        Group is null && Indented ? "labelled-input-label labelled-input-label-indented" : "labelled-input-label";
}
