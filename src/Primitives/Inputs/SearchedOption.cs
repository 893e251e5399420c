namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// Represents an option that can be matched by a search query.
/// </summary>
public sealed record SearchedOption
{
    /// <summary>
    /// Required at construction, like Label; Also and Group may stay null.
    /// </summary>
    public required string Value
    {
        get;
        init;
    }
    public required string Label
    {
        get;
        init;
    }
    /// <summary>
    /// Gets an alternative text label associated with the current UI element.
    /// </summary>
    public string? Also
    {
        get;
        init;
    }
    public string? Group
    {
        get;
        init;
    }
    /// <summary>
    /// Stored as a plain flag; this record gives it no ordering meaning of its own.
    /// </summary>
    public bool Leading
    {
        get;
        init;
    }
}
