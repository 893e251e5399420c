namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>The language an editor colours its text in; the name goes to the script as it is.</summary>
public enum CodeLanguage
{
    /// <summary>No language: plain text.</summary>
    PlainText,
    Json
}
