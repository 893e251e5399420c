namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>What the value of a <see cref="KeyValueRow"/> is; the names are what the kind's dropdown holds.</summary>
public enum KeyValueRowKind
{
    /// <summary>The value itself.</summary>
    Text,
    /// <summary>The path of a file whose content is the value.</summary>
    File
}
