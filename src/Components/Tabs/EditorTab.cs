/*
 * Immutable records for editor tabs: one pairs a tab string with a line string, and the other
 * holds a tab's required key and label, optional display data and a modified flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Tabs;

public sealed record EditorTabLine
{
    public required string Tab { get; init; }
    public required string Line { get; init; }
}

public sealed record EditorTabItem
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string? SpokenLabel { get; init; }
    /// <summary>
    /// Optional Blazor render fragment; null when none is set.
    /// </summary>
    public RenderFragment? Before { get; init; }
    public string? Title { get; init; }
    public string? Controls { get; init; }
    public bool Modified { get; init; }
}
