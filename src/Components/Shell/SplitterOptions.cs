namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>the configuration the splitter's script reads when it attaches to the handle and on every update</summary>
internal sealed record SplitterOptions
{
    /// <summary>the ARIA orientation</summary>
    public required string Orientation { get; init; }

    /// <summary>whether the sized pane lies before or after the handle</summary>
    public required string Side { get; init; }

    /// <summary>the id of the pane this handle sizes · announced to a reader as <c>aria-controls</c></summary>
    public required string Controls { get; init; }

    /// <summary>the CSS length that pane is laid out with</summary>
    public required string Variable { get; init; }

    /// <summary>the sized pane's size right now, in pixels</summary>
    public required int Size { get; init; }

    /// <summary>the smallest size a key press or a drag may ask for</summary>
    public required int Minimum { get; init; }

    /// <summary>the largest size a key press or a drag may ask for</summary>
    public required int Maximum { get; init; }
}
