namespace Jalronor.Sdk.Ui.Components.Editor;

using System.Diagnostics.CodeAnalysis;

/// <summary>One edit to a text: what is taken out, and what goes in its place.</summary>
/// <remarks>
/// <para>
/// The positions are in UTF-16 code units, the same units the text length and the characters
/// of a string are counted in on the other side of the WebAssembly boundary.
/// </para>
/// </remarks>
internal sealed record TextChange
{
    /// <summary>Where the removed text starts.</summary>
    public required int From
    {
        get;
        init;
    }

    /// <summary>Where the removed text ends.</summary>
    public required int To
    {
        // Exclusive, so To − From characters are removed; equal positions make a pure insertion at
        // From.
        get;
        init;
    }

    /// <summary>The text put in place of the removed one.</summary>
    public required string Insert
    {
        get;
        init;
    }
}
