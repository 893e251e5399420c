namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>One row of a key/value editor, judged as you type; each string is a note to show, or
/// null when there is none.</summary>
public sealed record KeyValueCheck
{
    /// <summary>The look of a row with no notes.</summary>
    public static readonly KeyValueCheck None = new();

    /// <summary>What is wrong with the row's name, if anything.</summary>
    public string? NameError { get; init; }

    /// <summary>A hint to show beside the row, if any.</summary>
    public string? Hint { get; init; }
}
