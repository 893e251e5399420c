using System.Runtime.CompilerServices;
using Jalronor.Sdk.Ui.Primitives.Tables;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Tables;

public sealed partial class DataTable<TItem>
{
    private static readonly string[] ExtendingChords = [
        nameof(Key.Shift) + '+' + nameof(Key.ArrowDown),
        nameof(Key.Shift) + '+' + nameof(Key.ArrowUp),
        nameof(Key.Shift) + '+' + nameof(Key.Home),
        nameof(Key.Shift) + '+' + nameof(Key.End)
        ];
    /// <summary>
    /// Command stands for the platform's select-all modifier, used with A.
    /// </summary>
    private static readonly KeyShortcut SelectsAll = new() { Key = nameof(Key.A), Command = true };

    /// <summary>The keys the rows of a table answer themselves, which a shortcut of its own may not have.</summary>
    private static readonly HashSet<string> KeysOfTheRows = new(StringComparer.OrdinalIgnoreCase) {
        nameof(Key.ArrowUp), nameof(Key.ArrowDown), nameof(Key.Home), nameof(Key.End), nameof(Key.Enter), nameof(Key.Space), " "
    };

    /// <summary>
    /// Each table gets its own id, so its style rules and row ids never match another table on the
    /// page.
    /// </summary>
    private readonly string _id = $"data-table-{Guid.NewGuid():N}";
    private readonly List<string> _toldOne = [];
    private readonly List<RowSelection> _toldMany = [];
    private IReadOnlyList<DataColumn> _shown = Array.Empty<DataColumn>();
    private IReadOnlySet<string> _hidden = NoneHidden;
    // One entry per column, offered to the column chooser.
    private IReadOnlyList<ChooserColumn> _chooserColumns = Array.Empty<ChooserColumn>();
    // The tracks of the grid, which the header and the rows place their cells by.
    private string _columnsStyle = string.Empty;
    // Where the selected row is among the rows, or -1.
    private int _selectedAt = -1;
    // Where each shown column is among all the columns, which its cells are drawn at.
    private int[] _places = Array.Empty<int>();
    // The widths of the shown columns, while only the columns in view are drawn.
    private int[] _widthsShown = Array.Empty<int>();
    // How tall a row is, as last measured.
    private double _rowHeight = TheRowHeight;
    // The band of rows drawn while only the columns in view are drawn.
    private int _firstRow = -1;
    private int _lastRow = -1;
    // The band of shown columns drawn while only the columns in view are drawn.
    private int _firstDrawn = -1;
    private int _lastDrawn = -1;
    // The columns drawn.
    private IReadOnlyList<DataColumn> _drawn = Array.Empty<DataColumn>();
    // The rows selected, while the table selects several.
    private RowSelection _selection = RowSelection.None;

    [Parameter] public IReadOnlyList<ElsewhereColumn> ElsewhereColumns { get; set; } = Array.Empty<ElsewhereColumn>();
    [Parameter] public int ReservedRows { get; set; } = 3;
    [Parameter] public bool Virtualized { get; set; } = true;
    [Parameter] public int ColumnMargin { get; set; } = 3;
}
