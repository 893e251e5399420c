namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// the new sizes of an item and its neighbour after a resize
/// </summary>
public sealed record ItemResized<TItem>
{
    /// <summary>the item that was resized</summary>
    public required TItem Item { get; init; }
    /// <summary>
    /// the resized item's new size, reported together with its neighbour's
    /// </summary>
    public required int Size { get; init; }

    /// <summary>the item beside it, whose size changed with it</summary>
    public required TItem Neighbour { get; init; }

    /// <summary>the neighbour's new size</summary>
    public required int NeighbourSize { get; init; }
}
