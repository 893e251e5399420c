using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// One tool of a <see cref="Toolbar"/> line that is a choice among <see cref="Cells"/>, shown as one button: a holder of photos
/// is one toolbar menu whose cells are people, the owner of a team is one whose cells are its owners.
///
/// <para>
/// The panel opens as a menu <see cref="Popup"/> beside the button, and leaves its closing to the popup, which reports it
/// through its <c>OnClose</c>.
/// </para>
///
/// <para>
/// The button's keyboard behaviour is served out of the dropdown's script module: the button is kept by it after the first
/// render, and released when the menu is disposed.
/// </para>
/// </summary>
public sealed class ToolbarMenu : ComponentBase, IAsyncDisposable
{
    /// <summary>The script module the button's keyboard behaviour is served out of.</summary>
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js";

    /// <summary>
    /// Serves both as the button's visible label and as the label of the popup it opens.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>A second line of the button's own, shown beneath the label when it is given.</summary>
    [Parameter]
    public string? Text { get; set; }

    /// <summary>What the panel offers to choose of, in its order.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<PopupCell> Cells { get; set; }

    /// <summary>Told which cell was chosen.</summary>
    [Parameter]
    public EventCallback<string> OnChoose { get; set; }

    /// <summary>Whether choosing a cell closes the panel; otherwise it stays open for more.</summary>
    [Parameter]
    public bool ClosesOnChoose { get; set; }

    /// <summary>Names the button; the panel is placed beside it by this id.</summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>Held from being opened.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    [Inject]
    private IJSRuntime Script { get; set; } = null!;

    /// <summary>Whether the menu stands on a header's line.</summary>
    [CascadingParameter]
    private OnTheHeader? Header { get; set; }

    /// <summary>The id the button has when none is given.</summary>
    private readonly string _ownId = $"toolbar-menu-{Guid.NewGuid():N}";

    /// <summary>The given <see cref="Id"/>, or the button's own otherwise.</summary>
    private string ButtonId => Id ?? _ownId;

    /// <summary>On a header, the button takes the header's look.</summary>
    private string Classes => Header is { On: true } ? "toolbar-menu toolbar-menu-on-header" : "toolbar-menu";

    /// <summary>On a header, the arrow takes the header's look.</summary>
    private string Arrow => Header is { On: true } ? "toolbar-menu-arrow header-glyph" : "toolbar-menu-arrow";

    /// <inheritdoc cref="ScriptModule" path="/summary"/>
    private readonly ScriptModule _module = new() { Path = TheModule };

    /// <summary>
    /// The same element is kept by the module after the first render, released on disposal, and
    /// handed to the popup as its trigger.
    /// </summary>
    private ElementReference _button;

    private bool _open;

    /// <summary>Releases what the module kept of the button.</summary>
    public ValueTask DisposeAsync() => _module.DisposeAsync("release", _button);

    /// <summary>
    /// Runs on every parameter set, so disabling the button while its panel is open closes the
    /// panel on that render.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A disabled button's panel is closed.
        if (Disabled) _open = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render, and keep is called only when the import reports success.
        // Otherwise the button goes without the module's keyboard behaviour.
        if (firstRender && await _module.ImportAsync(Script))
            await _module.CallAsync("keep", _button);
    }

    private void Toggle()
    {
        if (_open) Close();
        else Open();
    }

    /// <summary>
    /// Opening a disabled menu leaves it closed, whether Toggle or Press asks for it.
    /// </summary>
    private void Open() => _open = !Disabled;

    /// <summary>
    /// Also what the popup's OnClose calls, so closing from inside the panel updates aria-expanded
    /// too.
    /// </summary>
    private void Close() => _open = false;

    /// <summary>
    /// Opens the panel on <c>ArrowDown</c> or <c>ArrowUp</c> while it is closed; once it is open, its rows mind their own keys.
    /// </summary>
    private void Press(KeyboardEventArgs key)
    {
        // Keys pressed while the panel is open are ignored here, so the arrows are left to the
        // panel's rows.
        if (!_open && key.Key is "ArrowDown" or "ArrowUp")
            Open();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "toolbar-menu-holder");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "id", ButtonId);
        builder.AddAttribute(5, "class", Classes);
        // Blazor leaves a false boolean attribute off entirely, and writes it only when true.
        builder.AddAttribute(6, "disabled", Disabled);
        builder.AddAttribute(7, "aria-haspopup", "menu");
        // Written as a string, because a false boolean would make Blazor drop the attribute
        // instead of rendering aria-expanded="false".
        builder.AddAttribute(8, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, Press));
        builder.AddElementReferenceCapture(11, button => _button = button);

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "toolbar-menu-texts");
        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "toolbar-menu-label");
        builder.AddContent(16, Label);
        builder.CloseElement();
        if (Text is not null)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "toolbar-menu-text");
            builder.AddContent(19, Text);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", Arrow);
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "general/chevronDown");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Rendered only while open, as a sibling of the button inside the holder span. Closing
        // removes it from the tree.
        if (_open)
        {
            builder.OpenComponent<Popup>(24);
            builder.AddComponentParameter(25, "Cells", Cells);
            builder.AddComponentParameter(26, "Label", Label);
            builder.AddComponentParameter(27, "Role", PopupRole.Menu);
            // The popup is placed by id, which is why the button always carries one: the given Id
            // or the generated one.
            builder.AddComponentParameter(28, "Origin", PopupOrigin.Beside(ButtonId));
            builder.AddComponentParameter(29, "Trigger", (ElementReference?)_button);
            // Inverted: ClosesOnChoose false, the default, keeps the panel open after a choice.
            builder.AddComponentParameter(30, "StaysOpen", !ClosesOnChoose);
            builder.AddComponentParameter(31, "OnChoose", OnChoose);
            builder.AddComponentParameter(32, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
