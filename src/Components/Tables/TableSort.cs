/*
 * Holds an immutable, ordered list of sorted columns. Each change returns a new instance, and
 * positions count from 1. Next cycles a column from ascending to descending to unsorted. It either
 * replaces the whole sort, or, when appending, changes that column in place among the others.
 */
using System.ComponentModel;

namespace Jalronor.Sdk.Ui.Components.Tables;

public sealed class TableSort
{
    private TableSort(IReadOnlyList<SortedColumn> columns)
    {
        Columns = columns;
    }

    public static TableSort None { get; } = new([]);
    public IReadOnlyList<SortedColumn> Columns { get; }

    public static TableSort By(string column,
        ListSortDirection direction = ListSortDirection.Ascending)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(column);
        return new([new SortedColumn { Column = column, Direction = direction }]);
    }

    public TableSort Next(string column, bool append)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(column);
        // Example: with [A asc, B desc], Next("B", true) gives [A asc], and Next("A", false) gives
        // [A desc]. A column not yet sorted becomes ascending.
        var direction = DirectionOf(column) switch
        {
            ListSortDirection.Ascending => ListSortDirection.Descending,
            ListSortDirection.Descending => (ListSortDirection?)null,
            _ => ListSortDirection.Ascending,
        };
        if (!append)
            return direction is { } first ? By(column, first) : None;
        if (PositionOf(column) is null)
            return new([..Columns, new SortedColumn
            {
                Column = column,
                Direction = ListSortDirection.Ascending,
            }]);
        // The column whose cycle ended maps to null, and OfType drops it, so the other columns
        // keep their order.
        return new([.. Columns.Select(each => each.Column == column
            ? (direction is { } next ? each with { Direction = next } : null!)
            : each).OfType<SortedColumn>()]);
    }

    public TableSort Without(string column)
    {
        // Returns this same instance when the column is absent, including when the name is null.
        return PositionOf(column) is null
            ? this
            : new([.. Columns.Where(each => each.Column != column)]);
    }

    public bool SameAs(TableSort other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Compares column by column in order, so the same columns in another order do not count as
        // the same sort.
        return Columns.SequenceEqual(other.Columns);
    }

    public ListSortDirection? DirectionOf(string column) => PositionOf(column) is { } position
        ? Columns[position - 1].Direction
        : null;

    public int? PositionOf(string column)
    {
        for (var index = 0; index < Columns.Count; index++)
        {
            if (Columns[index].Column == column)
                return index + 1;
        }
        return null;
    }
}
