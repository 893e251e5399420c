using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Media;

/// <summary>
/// One piece of bytes given to an element, kept handed over between two renders so that an
/// unchanged one goes nowhere.
/// </summary>
/// <remarks>
/// The piece is streamed rather than embedded in markup. The address it is read through is
/// dropped again on the way out, when the component goes.
/// </remarks>
internal sealed class StreamedContent
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Media/ObjectUrls.js";

    private readonly ScriptModule _module = new() { Path = TheModule };

    private ReadOnlyMemory<byte> _sent;
    private string? _sentType;

    /// <summary>Shows <paramref name="content"/> in <paramref name="element"/>, as <paramref
    /// name="type"/>; an empty piece clears it again.</summary>
    public async Task ShowAsync(
        IJSRuntime script,
        ElementReference element,
        ReadOnlyMemory<byte> content,
        string type)
    {
        // Until the module has loaded there is nothing to call, and the piece is not noted as
        // sent, so the next render tries again.
        if (!await _module.ImportAsync(script))
        {
            return;
        }

        // An empty piece matches an empty one whatever its type; otherwise the bytes must be the
        // same memory, not merely equal content, and the type unchanged.
        if (content.IsEmpty ? _sent.IsEmpty : content.Equals(_sent) && type == _sentType)
        {
            return; // the same bytes again; handing those over afresh would show nothing new
        }

        // The piece is noted as sent before the call, so a call that fails is not tried again for
        // the same bytes.
        _sent = content;
        _sentType = type;

        if (content.IsEmpty)
        {
            await _module.CallAsync("clear", element);
            return;
        }

        // The bytes are streamed from where they already lie rather than copied first
        using var stream = new DotNetStreamReference(StreamOf(content), leaveOpen: false);
        await _module.CallAsync("show", element, stream, type);
    }

    /// <summary>Drops whatever address is still out for <paramref name="element"/>.</summary>
    public ValueTask DisposeAsync(ElementReference element) =>
        _module.DisposeAsync("release", element);

    private static MemoryStream StreamOf(ReadOnlyMemory<byte> content)
    {
        // The piece most often rests in an array already, which is read from there whole
        if (MemoryMarshal.TryGetArray(content, out var segment))
        {
            // The stream reads the array in place, so the caller's array must stay unchanged until
            // the browser has read it.
            return new MemoryStream(
                segment.Array!,
                segment.Offset,
                segment.Count,
                writable: false);
        }

        // Memory not backed by an array is copied once, since a stream needs an array beneath it.
        return new MemoryStream(content.ToArray(), writable: false);
    }
}
