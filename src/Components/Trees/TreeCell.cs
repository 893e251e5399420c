using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>One <see cref="Tree.Columns"/> cell of a <see cref="TreeItem"/>.</summary>
public sealed record TreeCell
{
    /// <summary>Text.</summary>
    public string? Text { get; init; }

    /// <summary>Muted text.</summary>
    public bool Muted { get; init; } = false;

    /// <summary>Fragment content in place of text.</summary>
    public RenderFragment? Content { get; init; } = null;
}
