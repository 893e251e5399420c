namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>Which column of a <see cref="FieldGroup"/> a <see cref="FieldGroupItem"/> stands in.</summary>
public enum FieldGroupColumn
{
    /// <summary>The column of the fields.</summary>
    Fields,
    /// <summary>The column of the labels.</summary>
    Labels
}
