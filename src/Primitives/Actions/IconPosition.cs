namespace Jalronor.Sdk.Ui.Primitives.Actions;

/// <summary>Which side of its label an action's icon stands on.</summary>
public enum IconPosition
{
    /// <summary>Before the label.</summary>
    Start,
    /// <summary>After the label.</summary>
    End
}
