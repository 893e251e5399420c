/*
 * Looks up the documentation of the span under a given line and column, over entries kept in the
 * order they were given, and lists their hints in that same order.
 */
namespace Jalronor.Sdk.Ui.Components.Editor.Assists;

public sealed class ValueHintIndex
{
    private readonly IReadOnlyList<Entry> _values;

    internal ValueHintIndex(IReadOnlyList<Entry> values)
    {
        _values = values;
        Hints = values.Select(static it => it.Hint).ToArray();
    }

    public IReadOnlyList<CodeHint> Hints { get; }

    public CodeDocumentation? At(int line, int column)
    {
        // _values is sorted by position (line, then column), so it is a
        // binary search to the candidates of this line.
        var low  = 0;
        var high = _values.Count;
        while (low < high)
        {
            var middle = (low + high) / 2;
            if (_values[middle].Line < line)
                low = middle + 1;
            else
                high = middle;
        }

        // The first entry on the line whose span covers the column wins; otherwise null.
        for (var i = low; i < _values.Count && _values[i].Line == line; i++)
        {
            var it = _values[i];
            // EndColumn is exclusive: Column 5 with EndColumn 9 covers columns 5 to 8.
            if (column >= it.Column && column < it.EndColumn)
                return it.Documentation;
        }

        return null;
    }

    internal sealed record Entry
    {
        public required int               Line          { get; init; }
        public required int               Column        { get; init; }
        public required int               EndColumn     { get; init; }
        public required CodeHint          Hint          { get; init; }
        public required CodeDocumentation Documentation { get; init; }
    }
}
