namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>How rows are added to and removed from a <see cref="KeyValueTable"/>.</summary>
public enum KeyValueEditing
{
    /// <summary>A blank row at the end takes a new row, and each row has its own remove button.</summary>
    Inline,
    /// <summary>A toolbar adds rows and removes the selected one.</summary>
    Toolbar
}
