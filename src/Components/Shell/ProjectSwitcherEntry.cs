using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>the smallest facts a project switcher needs about one project: what to call it and how to draw it</summary>
public sealed record ProjectSwitcherEntry
{
    /// <summary>the project's stable, non-localized identifier</summary>
    public required string Key { get; init; }

    /// <summary>the project's name</summary>
    public required string Name { get; init; }

    /// <summary>the letters shown in place of a logo</summary>
    public required string? Initials { get; init; }

    /// <summary>the project's accent</summary>
    public ProjectColor Color { get; init; } = ProjectColor.None;

    /// <summary>the group it belongs to</summary>
    public string? Group { get; init; }

    /// <summary>a secondary line under the name</summary>
    public string? Detail { get; init; }

    /// <summary>whether this project is a pinned favourite</summary>
    public bool Favorite { get; init; }

    /// <summary>whether this project is already open</summary>
    public bool Open { get; init; }
}
