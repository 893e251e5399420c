namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// What a search box is asking for: the text in it, and the two settings it carries. A
/// pane keeps one of these, filters over it, and shows the count that comes back; the
/// options travel with the text because a match under one set of them means nothing
/// under another.
/// </summary>
/// <remarks>
/// The pane filters over it. What counts as a match, how that is counted, and what a
/// response from the engine looks like once it arrives belong amongst themselves; a
/// vocabulary alone keeps the fault distance where the two do not meet it.
///
/// Regex rules with nothing in them. Filtering nothing and matching nothing
/// are not one state: a blank query filters nothing and counts nothing, where every line
/// is a match for a pattern that holds nothing.
/// </remarks>
public sealed record SearchQuery
{
    /// <summary>What is in the box. An empty box asks for filtering nothing.</summary>
    public required string Text { get; init; }

    /// <summary>
    /// Whether the text means what it says or what its letters add up to.
    /// </summary>
    public bool MatchCase { get; init; }

    /// <summary>
    /// Whether the text is a pattern rather than plain words to look for.
    /// </summary>
    public bool Regex { get; init; }
}
