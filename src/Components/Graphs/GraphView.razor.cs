using System.Globalization;
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>Nodes drawn in their places, with one of them chosen.</summary>
public sealed class GraphView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The path the script module is imported from, served from the library's static content.
    /// </summary>
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Graphs/GraphView.js";

    /// <summary>Distinguishes this instance's options from every other's in the one document all instances share.</summary>
    private readonly string _prefix = "graph-" + Guid.NewGuid().ToString("N");

    /// <summary>What each option calls when it is clicked, created once so options see the same delegate on every render.</summary>
    private readonly Func<string, Task> _choose;

    /// <summary>The field's own frame, which takes the focus and carries the label.</summary>
    private ElementReference _frame;

    /// <summary>The element the script draws into, hidden from assistive technology.</summary>
    private ElementReference _surface;

    /// <summary>The script module, once imported.</summary>
    private IJSObjectReference? _module;

    /// <summary>The reference the script holds the callbacks through; released in <see cref="DisposeAsync"/>.</summary>
    private DotNetObjectReference<GraphView>? _self;

    /// <summary>The drawing handed to the script last.</summary>
    private GraphDrawing? _sent;

    /// <summary>The chosen node as the script was last told, so a render that changed nothing about selection does not send one.</summary>
    private string? _sentChosen;

    /// <summary>The chosen node, from the page's value or from the script, whichever came last.</summary>
    private string? _selected;

    /// <summary>The selection as it arrived, so a restatement of it is not mistaken for the page changing its mind.</summary>
    private string? _given;

    /// <summary>
    /// Set once disposal starts, so an import that returns afterwards is released instead of kept.
    /// </summary>
    private bool _disposed;

    public GraphView()
    {
        // Bound once here so every option gets the same delegate on every render, which keeps
        // their ShouldRender from seeing a change.
        _choose = ChooseAsync;
    }

    /// <summary>The nodes to draw.</summary>
    [EditorRequired, Parameter] public required GraphDrawing Drawing { get; set; }

    /// <summary>The node out of <see cref="Drawing"/> that is chosen, by its <see cref="GraphNode.Id"/>, or none.</summary>
    [Parameter] public string? Selected { get; set; }

    /// <summary>Told the node's id whenever a node is chosen here.</summary>
    [Parameter] public EventCallback<string> SelectedChanged { get; set; }

    /// <summary>Told the node's <see cref="GraphNode.Id"/> when the script reports it activated.</summary>
    [Parameter] public EventCallback<string> OnActivate { get; set; }

    /// <summary>Told a node's <see cref="GraphMenuRequest"/> when the script reports that a menu for it was asked for.</summary>
    [Parameter] public EventCallback<GraphMenuRequest> OnMenu { get; set; }

    /// <summary>The name the frame carries for assistive technology.</summary>
    [EditorRequired, Parameter] public required string Label { get; set; }

    /// <summary>Shown, where given, while the drawing has no nodes.</summary>
    [Parameter] public RenderFragment? Empty { get; set; }

    /// <summary>The runtime the script module is imported through.</summary>
    [Inject] private IJSRuntime Scripts { get; set; } = null!;

    /// <summary>The texts this view shows.</summary>
    [Inject] private IStringLocalizer<GraphView> Text { get; set; } = null!;

    /// <summary>The id of the hidden text that describes the keys.</summary>
    private string KeysId => _prefix + "-keys";

    /// <summary>The selection, or none when it names no node in the drawing.</summary>
    private string Chosen => Drawing.PlaceOf(_selected) == null ? null : _selected;

    /// <summary>What the frame names as the active option, or none while nothing is chosen.</summary>
    private string ActiveOption => Drawing.PlaceOf(_selected) is int place ? OptionId(place) : null;

    /// <summary>Asks the script to fit the drawing into view; a no-op until it has mounted.</summary>
    public async Task FitAsync(CancellationToken cancellationToken = default)
    {
        // Before the first render has imported the module there is nothing to ask, so the call
        // returns without waiting.
        if (_module is null) { return; }
        try { await _module.InvokeVoidAsync("fit", cancellationToken, _surface); }
        catch (JSDisconnectedException) { } // the circuit is ending before a fit could land, and none is in time to matter
    }

    /// <summary>Asks the script to bring a node into view; a no-op until it has mounted.</summary>
    public async Task RevealAsync(string id, CancellationToken cancellationToken = default)
    {
        if (_module is null) { return; }
        try { await _module.InvokeVoidAsync("reveal", cancellationToken, _surface, id); }
        catch (JSDisconnectedException) { }
    }

    /// <summary>Called by the script when it chose a node, so the choice commits the same way a click on an option does.</summary>
    [JSInvokable("Chose")]
    public Task ChoseAsync(string id) => InvokeAsync(async () =>
    {
        // Validated at the boundary like anything that crosses one: a node that is no longer here cannot be chosen, and
        // one that cannot be named at all must not become the page's to commit.
        if (Drawing.PlaceOf(id) == null) { return; }
        // Recorded before ChooseAsync renders, so the SendAsync after that render finds nothing
        // new and does not echo the choice back to the script.
        _sentChosen = id; // The script sets its own state; this is to keep it from being told the same thing back.
        await ChooseAsync(id);
    });

    /// <summary>Called by the script when a node was activated.</summary>
    [JSInvokable("Activated")]
    public Task ActivatedAsync(string id) =>
        InvokeAsync(() => Drawing.PlaceOf(id) == null ? Task.CompletedTask : OnActivate.InvokeAsync(id));

    /// <summary>Called by the script when a menu was asked for on a node.</summary>
    /// <remarks>The same boundary check as chosen and activated: a request naming a node that is not here is not one to show a menu for.</remarks>
    [JSInvokable("MenuRequested")]
    public Task MenuRequestedAsync(string id, double x, double y) =>
        InvokeAsync(() => Drawing.PlaceOf(id) == null
            ? Task.CompletedTask
            : OnMenu.InvokeAsync(new GraphMenuRequest { Id = id, X = x, Y = y }));

    /// <summary>Releases the script module, and then the reference handed to it.</summary>
    public async ValueTask DisposeAsync()
    {
        // Set first, so an import still in flight in OnAfterRenderAsync sees it and releases what
        // it brings back.
        _disposed = true;
        await ScriptModules.LetGoAsync(_module, "dispose", _surface);
        _module = null;
        // Disposed only after the module has been let go, so the script cannot call back through a
        // reference that is already gone.
        _self?.Dispose();
        _self = null;
    }

    /// <remarks>Takes the page's value only when it changed, so restating an old one does not undo a choice made since.</remarks>
    protected override void OnParametersSet()
    {
        // Compared with the last value received rather than with _selected, so a parent that
        // re-renders with its old value does not undo a choice the script or a click made since.
        if (!string.Equals(Selected, _given, StringComparison.Ordinal))
        {
            _given = Selected;
            _selected = Selected;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                var imported = await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);
                // Two cases are covered here: the view torn down while the import was pending, and
                // a circuit that ended, which the catch below swallows.
                if (_disposed) { await ScriptModules.LetGoAsync(imported, null); return; } // Torn down before it came back; releasing what was imported is all that is left of it.
                _module = imported;
                _self = DotNetObjectReference.Create(this);
                // Both are recorded at mount time, so the first SendAsync call sends nothing
                // unless the drawing or the selection changed.
                _sent = Drawing;
                _sentChosen = Chosen;
                await _module.InvokeVoidAsync("mount", _surface, _frame, _self, Drawing.Json, _sentChosen);
            }
            else
            {
                await SendAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // Torn down before its script came back or as it went.
        }
    }

    /// <summary>Sends a drawing whose content changed, together with the selection; otherwise sends the selection alone if it changed.</summary>
    private async Task SendAsync()
    {
        // Nothing is sent until mount has happened; before that, _sent is null.
        if (_module is null || _sent is not { } drawn) { return; }
        var chosen = Chosen;
        // A new drawing instance with the same Json is treated like an unchanged one, so only the
        // selection may need sending.
        if (!ReferenceEquals(drawn, Drawing))
        {
            _sent = Drawing;
            if (!string.Equals(drawn.Json, Drawing.Json, StringComparison.Ordinal))
            {
                // The redraw carries the selection, so choose is not sent as well.
                _sentChosen = chosen;
                await _module.InvokeVoidAsync("draw", _surface, Drawing.Json, chosen);
                return;
            }
        }
        if (!string.Equals(chosen, _sentChosen, StringComparison.Ordinal))
        {
            _sentChosen = chosen;
            await _module.InvokeVoidAsync("choose", _surface, chosen);
        }
    }

    /// <summary>The id of a node's option, so the frame can name it.</summary>
    private string OptionId(int place) => _prefix + "-node-" + place.ToString(CultureInfo.InvariantCulture);

    /// <summary>A node's hidden option, which assistive technology reads and a click chooses.</summary>
    private RenderFragment OptionOf(int place, string chosen) => builder =>
    {
        var node = Drawing.Nodes[place];
        builder.OpenComponent<GraphViewOption>(0);
        // The key is the node id, not the position, so inserting a node moves its neighbours'
        // options instead of rebinding them to other nodes.
        builder.SetKey(node.Id); // One identity per node, so an option is never reused across two.
        builder.AddComponentParameter(1, nameof(GraphViewOption.Id), OptionId(place));
        builder.AddComponentParameter(2, nameof(GraphViewOption.Node), node);
        builder.AddComponentParameter(3, nameof(GraphViewOption.Selected), string.Equals(node.Id, chosen, StringComparison.Ordinal));
        builder.AddComponentParameter(4, nameof(GraphViewOption.Choose), _choose);
        builder.CloseComponent();
    };

    /// <summary>Makes a node the chosen one and tells the page.</summary>
    private async Task ChooseAsync(string id)
    {
        // The selection is taken here without waiting for the page's value to return, and
        // OnParametersSet keeps it unless Selected really changes.
        _selected = id;
        StateHasChanged();
        await SelectedChanged.InvokeAsync(id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "graph-view");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "graph-view-frame");
        // With no nodes the frame leaves the tab order, since there would be no option to move
        // between.
        builder.AddAttribute(5, "tabindex", Drawing.Nodes.Count == 0 ? "-1" : "0");
        builder.AddAttribute(6, "role", "listbox");
        builder.AddAttribute(7, "aria-label", Label);
        builder.AddAttribute(8, "aria-describedby", KeysId);
        // Null while the selection names no node, so the attribute is left out instead of pointing
        // at a missing id.
        builder.AddAttribute(9, "aria-activedescendant", ActiveOption);
        builder.AddElementReferenceCapture(11, value => _frame = value);
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "graph-view-surface");
        builder.AddAttribute(14, "aria-hidden", "true");
        builder.AddElementReferenceCapture(16, value => _surface = value);
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n        <span class=\"graph-view-type graph-view-type-label\" data-graph-type=\"label\" aria-hidden=\"true\"></span>\n        <span class=\"graph-view-type graph-view-type-caption\" data-graph-type=\"caption\" aria-hidden=\"true\"></span>");
        // Read once so that every option is compared with the same selection.
        var chosen = Chosen;
        for (var place = 0; place < Drawing.Nodes.Count; place++)
        {
            builder.AddContent(18, OptionOf(place, chosen));
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n    ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "id", KeysId);
        builder.AddAttribute(22, "class", "visually-hidden");
        builder.AddContent(24, Text["GraphView_Keys"].Value);
        builder.CloseElement();
        if (Drawing.Nodes.Count == 0 && Empty is not null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "graph-view-empty");
            builder.AddContent(28, Empty);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
