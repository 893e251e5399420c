namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>Item moving: item, new parent, index (pre-removal indices).</summary>
public sealed record TreeMove
{
    /// <summary>Key.</summary>
    public required string Key { get; init; }

    /// <summary>New parent item key, or "" at the root.</summary>
    public required string Parent { get; init; }

    /// <summary>Index in the parent.</summary>
    public required int Position { get; init; }
}
