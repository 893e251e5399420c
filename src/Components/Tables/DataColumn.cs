using Microsoft.AspNetCore.Components;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// For describing a <see cref="DataTable"/> column.
/// </summary>
public record DataColumn {
    /// <summary>
    /// Header text.
    /// </summary>
    public required string Label { get; init; }
    /// <summary>
    /// Custom table header. If this is set, <see cref="DataTable.OnColumnHeaderClick"/>, <see cref="Key"/>, <see cref="Width"/>, and <see cref="Hideable"/> have no effect.
    /// </summary>
    public RenderFragment? Header { get; init; }
    /// <summary>
    /// If the cell content should be right aligned.
    /// </summary>
    public bool Numeric { get; init; }
    /// <summary>
    /// Column width in pixels or percents.
    /// </summary>
    /// <remarks>Does nothing when the table is sorted or <see cref="DataTable.IsLoading"/> is enabled.</remarks>
    public string? Width { get; init; }
    /// <summary>
    /// If this is set, the column header and cells wil have <see cref="DataCell.DataKey"/> and <see cref="DataCell.ReferenceKey"/> respectively set to this key, and
    /// setting <see cref="Width"/> will preserve their width between renderings.
    /// </summary>
    public string? Key { get; init; }
    /// <summary>
    /// If the column can be sorted with the header click. In addition to configuring a column, it also needs the <see cref="DataTable.OnColumnHeaderClick"/>
    /// keep sorting state between renderings.
    /// </summary>
    public bool Sortable { get; init; }
    /// <summary>
    /// If this exceeds <see cref="DataCell.MinWidth"/>, keeps the column from shrinking when <see cref="DataTable.IsResizable"/> is enabled. Has no effect
    /// <see cref="DataTable.IsLoading"/> is enabled.
    /// </summary>
    /// <remarks>
    /// Useful when it's desirable to keep this column wider than others.
    /// </remarks>
    public int? DefaultWidth { get; init; }
    /// <summary>
    /// If <see cref="Header"/> is set, this has no effect. If this is <c>false</c>, always displays the column. Otherwise <see cref="DataTable.HiddenColumns"/> takes
    /// precedence over this.
    /// </summary>
    public bool Hideable {
        // Header is checked on every read, so a column with a custom Header reports false even
        // when Hideable was set to true. The stored flag is kept, so the value returns if a copy
        // made with "with" clears Header.
        get => _hideable && Header is null;
        init => _hideable = value;
    }
    /// <summary>
    /// Starts as true, so any column that doesn't set Hideable can be hidden unless it has a
    /// Header.
    /// </summary>
    readonly bool _hideable = true;
    /// <summary>
    /// Falls back to Label when Key is null. Two columns with no Key and the same Label therefore
    /// yield the same value.
    /// </summary>
    internal string KeyOrLabel => Key ?? Label;
}

/// <summary>
/// For describing a <see cref="DataTable{TItem}"/> column.
/// </summary>
public sealed record DataColumn<TItem> : DataColumn {
    /// <summary>
    /// Generates the cell.
    /// </summary>
    /// <code>
    /// ctx => builder => builder.AddContent(0, ctx.Property);
    /// </code>
    public RenderFragment<TItem> Cell { get; init; }
}
