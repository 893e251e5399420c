using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>Renders nothing; tells its owner once the row at <see cref="At"/> has been drawn, and
/// again when it is gone.</summary>
internal sealed class KeyValueLineWatch : ComponentBase, IDisposable
{
    /// <summary>
    /// The row's index, passed back unchanged to both callbacks so the owner can tell the rows
    /// apart.
    /// </summary>
    [Parameter, EditorRequired] public required int At { get; set; }

    /// <summary>Asked once, after the first frame the row is in.</summary>
    [Parameter, EditorRequired] public required Func<int, Task> Drawn { get; set; }

    /// <summary>Asked when the row stops being drawn.</summary>
    [Parameter, EditorRequired] public required Action<int> Gone { get; set; }

    public void Dispose() => Gone(At);

    /// <summary>
    /// The component draws nothing, so it never needs to render again after its parameters change.
    /// </summary>
    protected override bool ShouldRender() => false;

    /// <summary>
    /// Only the first render counts, so Drawn is awaited once per instance.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender) =>
        !firstRender ? Task.CompletedTask : Drawn(At);
}
