namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>What <see cref="GraphView"/> reports when someone asked for the actions a node stands for: <see cref="Id"/> says which node, <see cref="X"/> and <see cref="Y"/> where.</summary>
public sealed record GraphMenuRequest
{
    /// <summary>The node asked about.</summary>
    public required string Id { get; init; }

    /// <summary>The horizontal position the request came from, as the script reported it.</summary>
    public required double X { get; init; }

    /// <summary>The vertical position the request came from, as the script reported it.</summary>
    public required double Y { get; init; }
}
