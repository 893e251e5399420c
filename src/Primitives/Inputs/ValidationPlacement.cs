namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>Which side of its field a validation message opens on.</summary>
public enum ValidationPlacement
{
    /// <summary>Above the field.</summary>
    Above,
    /// <summary>Below the field.</summary>
    Below
}
