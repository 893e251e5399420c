namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>What a <see cref="TextField"/> takes.</summary>
public enum TextFieldType
{
    /// <summary>Any text.</summary>
    Text,
    /// <summary>An email address.</summary>
    Email,
    /// <summary>A secret, hidden unless shown.</summary>
    Password,
    /// <summary>Digits only.</summary>
    Number
}
