namespace Jalronor.Sdk.Ui.Primitives.Actions;

/// <summary>How much weight a <see cref="Button"/> carries among its neighbours.</summary>
public enum ButtonVariant
{
    /// <summary>The plain button, the one a button is unless told otherwise.</summary>
    Secondary,
    /// <summary>The button of the main action of its place.</summary>
    Primary,
    /// <summary>A button with no face until it is pointed at.</summary>
    Ghost
}
