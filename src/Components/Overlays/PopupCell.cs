using Jalronor.Sdk.Ui.Primitives.Feedback;

namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>One cell of a <see cref="Popup"/>: a line, a project, the search box, a note, a header or a separator.</summary>
public abstract record PopupCell;

/// <summary>A line that can be chosen, unless it is <see cref="Unavailable"/>; with <see cref="Children"/> it opens a submenu.</summary>
public sealed record PopupLine : PopupCell
{
    /// <summary>What <see cref="Popup.OnChoose"/> reports when the line is chosen.</summary>
    public required string Key { get; init; }

    /// <summary>The words of the line.</summary>
    public required string Label { get; init; }

    /// <summary>The name of the icon before the words.</summary>
    public string? Icon { get; init; }

    /// <summary>The keys that do the same as the line, written at its end.</summary>
    public KeyShortcut? Shortcut { get; init; }

    /// <summary>Whether the line is ticked.</summary>
    public bool Checked { get; init; }

    /// <summary>Why the line can't be chosen, which greys it; <see langword="null"/> when it can.</summary>
    public string? Unavailable { get; init; }

    /// <summary>A second line of smaller words.</summary>
    public string? Hint { get; init; }

    /// <summary>The stretch of <see cref="Label"/> that matches what was typed.</summary>
    public Range? Match { get; init; }

    /// <summary>The value the line stands for, carried as its <c>data-value</c>, as an option of a dropdown carries its own.</summary>
    public string? Value { get; init; }

    /// <summary>The cells of the line's submenu.</summary>
    public IReadOnlyList<PopupCell>? Children { get; init; }
}

/// <summary>A project that can be chosen: its icon, name and path.</summary>
public sealed record PopupProject : PopupCell
{
    /// <summary>What <see cref="Popup.OnChoose"/> reports when the project is chosen.</summary>
    public required string Key { get; init; }

    /// <summary>The project's name.</summary>
    public required string Label { get; init; }

    /// <summary>The letters of the project's icon.</summary>
    public string? Initials { get; init; }

    /// <summary>The colour of the project's icon.</summary>
    public ProjectColor Color { get; init; }

    /// <summary>Where the project is, written under its name.</summary>
    public string? Path { get; init; }

    /// <summary>Whether the project is a favourite.</summary>
    public bool Favorite { get; init; }

    /// <summary>Whether the project is ticked.</summary>
    public bool Checked { get; init; }

    /// <summary>The buttons at the end of the line.</summary>
    public IReadOnlyList<PopupLineAction>? Actions { get; init; }
}

/// <summary>The search box of a <see cref="Popup"/>, bound to <see cref="Popup.Search"/>.</summary>
public sealed record PopupSearch : PopupCell
{
    /// <summary>The words shown in the empty box.</summary>
    public required string Placeholder { get; init; }
}

/// <summary>Words that can't be chosen.</summary>
public sealed record PopupNote : PopupCell
{
    public required string Text { get; init; }
}

/// <summary>The title of a <see cref="Popup"/>.</summary>
public sealed record PopupHeader : PopupCell
{
    public required string Text { get; init; }
}

/// <summary>A rule between groups of cells, naming the group after it when it has <see cref="Text"/>.</summary>
public sealed record PopupSeparator : PopupCell
{
    public string? Text { get; init; }
}
