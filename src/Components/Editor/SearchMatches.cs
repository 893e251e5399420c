namespace Jalronor.Sdk.Ui.Components.Editor;

using System.Diagnostics.CodeAnalysis;

/// <summary>What a search inside an editor found right now.</summary>
/// <remarks>
/// <para>
/// <see cref="Invalid"/> separates a pattern that cannot be searched with; every other
/// case reads from <see cref="Total"/> and <see cref="Current"/>, so a panel does not need
/// to know how a matcher reports nothing.
/// </para>
/// </remarks>
public sealed record SearchMatches
{
    /// <summary>The results of a search that found nothing and could not fail.</summary>
    public static SearchMatches None { get; } = new()
    {
        Total = 0,
        Current = 0,
        Invalid = false,
    };

    /// <summary>How many occurrences there are.</summary>
    public required int Total
    {
        // Required, like Current and Invalid, so every result states all three; a record compares
        // by value, so results with equal values are equal.
        get;
        init;
    }

    /// <summary>Which of them is current, counted from one; zero when none is.</summary>
    public required int Current
    {
        get;
        init;
    }

    /// <summary>Whether the search could not be run, whatever the reason.</summary>
    public required bool Invalid
    {
        get;
        init;
    }

    /// <summary>How many lines are not offered because of an exclusion list.</summary>
    public int Excluded
    {
        // Left at zero unless set, so None and any result built without it report no excluded
        // lines.
        get;
        init;
    }

    /// <summary>
    /// Whether the current occurrence could not be changed because of an exclusion list.
    /// </summary>
    public bool CurrentExcluded
    {
        get;
        init;
    }

    /// <summary>
    /// Whether replacing every occurrence can be taken back as one change.
    /// </summary>
    /// <remarks>
    /// <para>
    /// False under an exclusion list: the replacement is then spread over the offered lines, as
    /// one change per line, and a single undo would take back only the last of them.
    /// </para>
    /// </remarks>
    public bool ReplaceAllUndoable
    {
        // Defaults to false, so a result that does not set it offers no single-step undo for
        // replacing all.
        get;
        init;
    }
}
