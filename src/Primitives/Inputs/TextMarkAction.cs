using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// Something one can do about the thing a mark names, shown under its lines - a fix, a doc, whatever there
/// is to do with it.
/// </summary>
public sealed record TextMarkAction
{
    /// <summary>What it's called - short, it's a button.</summary>
    public required string Label { get; init; }

    /// <summary>What it's done with, when someone has a go.</summary>
    public required EventCallback OnClick { get; init; }
}
