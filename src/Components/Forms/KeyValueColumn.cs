namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>A column of a <see cref="KeyValueTable"/> that takes text.</summary>
public enum KeyValueColumn
{
    Name,
    Value
}
