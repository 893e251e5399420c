namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>the smallest and largest a <see cref = "Splitter" /> lets its sized pane be, and the double-click target</summary>
public sealed record SplitterLimits
{
    /// <summary>the pane's smallest size, in pixels</summary>
    public required int Minimum { get; init; }

    /// <summary>the pane's largest size, in pixels</summary>
    public required int Maximum { get; init; }

    /// <summary>what a double-click and <c>Enter</c> restore it to</summary>
    public required int Default { get; init; }

    /// <summary>the largest size, never below <see cref = "Minimum" /> · what <c>aria-valuemax</c> reports</summary>
    public int Greatest => Math.Max(Minimum, Maximum);

    /// <summary>a requested size, held within the limits · what the parent stores and <c>aria-valuenow</c> is told</summary>
    public int Clamp(int size) => Math.Clamp(size, Minimum, Greatest);
}
