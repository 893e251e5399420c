namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>Where a <see cref="Tooltip"/> opens against its target.</summary>
public enum TooltipPlacement
{
    /// <summary>Below the target, from its start.</summary>
    Bottom,
    /// <summary>Below the target, lined up with its end.</summary>
    BelowEnd,
    /// <summary>To the right of the target.</summary>
    Right,
    /// <summary>To the left of the target.</summary>
    Left,
    /// <summary>Asked for above the target; drawn below it, as a tooltip has no place above.</summary>
    Top
}
