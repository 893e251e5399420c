using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>
///   <para>
///     Scrolls to the active item once it's in layout: it's mounted after the first
///     select, so this waits for it
///   </para>
/// </summary>
internal sealed class TreeReveal : ComponentBase
{
    /// <summary>
    /// These fields keep the last parameters seen, for that comparison.
    /// </summary>
    private bool _drawn;
    private string? _active;
    private int _line;
    private bool _changed;

    /// <summary>The tree to reveal in.</summary>
    [Parameter, EditorRequired]
    public required Tree Owner { get; set; }

    /// <summary>The active item's key.</summary>
    [Parameter]
    public string? Active { get; set; } = null;

    /// <summary>Its line in the whole tree.</summary>
    [Parameter]
    public int Line { get; set; } = 0;

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        // Render, and so call RevealAsync after it, only on the first parameters or when the
        // active key or its line changes; an unchanged pair skips scrolling again.
        _changed = _drawn == false || Active != _active || Line != _line;
        _drawn = true;
        _active = Active;
        _line = Line;
    }

    /// <inheritdoc/>
    protected override bool ShouldRender() => _changed;

    /// <inheritdoc/>
    protected override Task OnAfterRenderAsync(bool firstRender) => Owner.RevealAsync(Active, Line);
}
