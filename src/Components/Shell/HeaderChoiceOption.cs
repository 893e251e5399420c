namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// one thing a <see cref="HeaderChoice"/> can pick. `Key` is the value it is reported by, and
/// `Label` is its name where it shows as words.
/// </summary>
public sealed record HeaderChoiceOption
{
    /// <summary>the value the pick is reported by, and the one searches match on</summary>
    public required string Key { get; init; }

    /// <summary>its name where it shows as words</summary>
    public required string Label { get; init; }
}
