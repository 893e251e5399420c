using Microsoft.AspNetCore.Components;
using System.Collections.Generic;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>Item in a <see cref="Tree"/>.</summary>
public sealed record TreeItem
{
    /// <summary>Key.</summary>
    public required string Key { get; init; }

    /// <summary>Label.</summary>
    public required string Label { get; init; }

    /// <summary>Highlighted span of <see cref="Label"/>.</summary>
    public System.Range? Highlight { get; init; } = null;

    /// <summary>Icon.</summary>
    public string? Icon { get; init; } = null;

    /// <summary>Fragment before label.</summary>
    public RenderFragment? Before { get; init; } = null;

    /// <summary>Trailing text.</summary>
    public string? Hint { get; init; } = null;

    /// <summary>Tooltip on <see cref="Hint"/>.</summary>
    public string? HintTooltip { get; init; } = null;

    /// <summary>Attributes on trailing text.</summary>
    public IReadOnlyDictionary<string, object>? HintAttributes { get; init; } = null;

    /// <summary>Tooltip.</summary>
    public string? Title { get; init; } = null;

    /// <summary>Children.</summary>
    public IReadOnlyList<TreeItem> Children { get; init; }

    /// <summary>Whether activatable.</summary>
    public bool Activates { get; init; }

    /// <summary>Whether loading.</summary>
    public bool Loading { get; init; } = false;

    /// <summary>Whether a loading placeholder.</summary>
    public bool Placeholder { get; init; } = false;

    /// <summary>Whether muted.</summary>
    public bool Muted { get; init; } = false;

    /// <summary>Whether checking it is disabled.</summary>
    public bool Uncheckable { get; init; } = false;

    /// <summary>Whether to draw a rule before.</summary>
    public bool SeparatorBefore { get; init; } = false;

    /// <summary>Columns, by key.</summary>
    public IReadOnlyDictionary<string, TreeCell> Cells { get; init; }

    /// <summary>Fraction of the total, to draw a subordinate bar.</summary>
    public double? Share { get; init; } = null;
}
