namespace Jalronor.Sdk.Ui;

/// <summary>What the browser script says of the keyboard.</summary>
public sealed record ScriptKeyboard
{
    /// <summary>
    /// Set from the script's answer; both members are required, so a reply missing either fails to
    /// read.
    /// </summary>
    public required bool Mac { get; init; }

    public required bool Browser { get; init; }
}
