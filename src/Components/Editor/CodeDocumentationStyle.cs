namespace Jalronor.Sdk.Ui.Components.Editor;

/// <summary>How the text of a <see cref="CodeDocumentation"/> is drawn; the script gets the number.</summary>
public enum CodeDocumentationStyle
{
    Plain,
    /// <summary>As information about a value.</summary>
    Info
}
