namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// One column the user can choose to show or hide.
/// </summary>
public sealed record ChooserColumn
{
    /// <summary>The column's key — the one hidden and shown by.</summary>
    public required string Key { get; init; }

    /// <summary>The column's header text.</summary>
    public required string Label { get; init; }

    /// <summary>Whether the user may hide it at all.</summary>
    public bool Hideable { get; init; } = true;
}
