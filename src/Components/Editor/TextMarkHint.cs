namespace Jalronor.Sdk.Ui.Components.Editor;

using System.Diagnostics.CodeAnalysis;
using Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>How a mark is spelled out when its spot is pointed at.</summary>
/// <remarks>
/// <para>
/// From a server callback the lines are gathered back out of the descriptions before the highlighter is handed them, so a panel on the server spells out the
/// spots it marks the same way a panel beside the embedded editor does.
/// </para>
/// </remarks>
public sealed record TextMarkHint
{
    /// <summary>Turns a spelled-out mark into one that can be sent back.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="description"/> is null.</exception>
    public static TextMarkHint Of(TextMarkDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);

        // Only the action's label is kept, so the hint can be sent back without the action itself;
        // it is null when the description has none.
        return new TextMarkHint
        {
            Title = description.Title,
            Lines = description.Lines,
            Action = description.Action?.Label,
        };
    }

    /// <summary>What kind of spot is marked, in the page's own wording.</summary>
    public required string Title
    {
        get;
        init;
    }

    /// <summary>The detail lines, in order.</summary>
    public required IReadOnlyList<TextMarkLine> Lines
    {
        get;
        init;
    }

    /// <summary>What using the mark does, when it does something.</summary>
    public string? Action
    {
        get;
        init;
    }
}
