using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Media;

/// <summary>
/// An HTML document from memory, shown inside a sandboxed inline frame.
/// </summary>
/// <remarks>
/// The document is handed over as a stream and never passed through the page's own markup.
/// Whatever its scripts should do they must do themselves, since <see cref="Permissions"/>
/// allow nothing by default.
/// </remarks>
public sealed class DocumentFrame : ComponentBase, IAsyncDisposable
{
    private readonly StreamedContent _content = new();

    private ElementReference _frame;

    /// <summary>The document itself, as the bytes the server holds it in.</summary>
    [Parameter] public ReadOnlyMemory<byte> Content { get; set; }

    /// <summary>
    /// What <see cref="Content"/> is, telling the browser how to read it; HTML by default.
    /// </summary>
    [Parameter] public string ContentType { get; set; } = "text/html; charset=utf-8";

    /// <summary>What the document is about, for the assistive technologies.</summary>
    [Parameter, EditorRequired] public required string Title { get; set; }

    /// <summary>What the frame is allowed to do; nothing at all, by default.</summary>
    [Parameter] public FramePermissions Permissions { get; set; }

    /// <summary>Any further element attributes.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; } = null!;

    [Inject] private IJSRuntime Script { get; set; } = null!;

    /// <summary>
    /// A class given among the further attributes is joined after the frame's own rather than
    /// replacing it, since the later class attribute wins.
    /// </summary>
    private string Classes => AdditionalAttributes?.GetValueOrDefault("class") is { } given
        ? $"{FrameStyle} {given}"
        : FrameStyle;

    /// <summary>
    /// Only scripts can be let through; any other flag of FramePermissions writes nothing here.
    /// </summary>
    private string Sandbox => Permissions.HasFlag(FramePermissions.AllowScripts)
        ? "allow-scripts"
        : "";

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _content.DisposeAsync(_frame);

    /// <inheritdoc />
    protected override Task OnAfterRenderAsync(bool firstRender) =>
        _content.ShowAsync(Script, _frame, Content, ContentType);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "iframe");
        // The further attributes go first so that the class, title and sandbox written after them
        // take precedence over any of the same name.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", Classes);
        builder.AddAttribute(3, "title", Title);
        builder.AddAttribute(4, "sandbox", Sandbox);
        // The reference is only filled in once the element exists, which is why the bytes are
        // handed over after rendering rather than while building.
        builder.AddElementReferenceCapture(5, frame => _frame = frame);
        builder.CloseElement();
    }

    #region The frame markup
#pragma warning disable format
    /// <summary>The class on the frame itself.</summary>
    private const string FrameStyle =
        "document-frame";
#pragma warning restore format
    #endregion
}
