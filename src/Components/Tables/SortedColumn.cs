using System.ComponentModel;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// One column's place in the current sorting of a <see cref="Table{TItem}"/>.
/// </summary>
public sealed record SortedColumn
{
	/// <summary>Which column — always one the Table was built with.</summary>
	public required string Column { get; init; }

	/// <summary>Which way around.</summary>
	public required ListSortDirection Direction { get; init; }
}
