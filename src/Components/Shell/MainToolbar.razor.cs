using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>The main toolbar: a start region and an end region, with optional rows above and below.</summary>
/// <remarks>
/// The toolbar cascades <see cref="OnTheHeader.Bar"/> to everything inside it.
/// </remarks>
public sealed partial class MainToolbar : ComponentBase
{
    /// <summary>The region at the start of the toolbar.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The region at the end of the toolbar.</summary>
    [Parameter] public RenderFragment? End { get; set; }

    /// <summary>Renders above the toolbar row.</summary>
    [Parameter] public RenderFragment? Before { get; set; }

    /// <summary>Renders below the toolbar row.</summary>
    [Parameter] public RenderFragment? After { get; set; }

    /// <summary>Adds the <c>main-toolbar-end-yields</c> modifier class to the bar.</summary>
    [Parameter] public bool EndYields { get; set; }

    /// <summary>Unmatched attributes, spread onto the header.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// The modifier class lets styles change how the end region behaves while EndYields is set.
    /// </summary>
    private string Classes => EndYields
        ? "main-toolbar main-toolbar-end-yields"
        : "main-toolbar";
}
