using System.Globalization;
using System.Text;

namespace Jalronor.Sdk.Ui.Primitives.Tables;

/// <summary>
/// The one grid behind everything that is a grid: the columns it has — and which the
/// user has switched off — and the widths their cells are given.
/// </summary>
public sealed class TableColumns
{
	/// <summary>
	/// Declared order sets both the order shown and which shown column is last.
	/// </summary>
	readonly (string Key, int Width)[] _columns;

	/// <summary>The widths last taken — the parameter's or the ones a service remembered.</summary>
	IReadOnlyDictionary<string, int>? _given;

	/// <summary>The widths of their own: those taken and those dragged since.</summary>
	Dictionary<string, int> _widths = new(StringComparer.Ordinal);

	/// <summary>The columns that have a cell in a row — every one but those the user switched off.</summary>
	(string Key, int Width)[]? _shown;

	/// <summary>Where each shown column is placed.</summary>
	Dictionary<string, int>? _shownAt;

	IReadOnlySet<string> _hidden = None;

	string? _style;

	/// <param name="table">
	/// The table's name — the memory is keyed by the pair (<see cref="ColumnWidth.Table"/>),
	/// so a service answering several tables is not handed one's sizing under
	/// another's.
	/// </param>
	/// <param name="columns">
	/// Each column's <em>key</em> — the name one and the same column is remembered
	/// under, wherever it is shown — and its width to start from: <em>the departure
	/// width</em>, which the memorized ones replace and the dragged one then
	/// replaces in turn.
	/// </param>
	public TableColumns(string table, params (string Key, int Width)[] columns)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(table);
		ArgumentNullException.ThrowIfNull(columns);

		Table = table;
		_columns = columns;
	}

	/// <inheritdoc cref="TableColumns(string, (string Key, int Width)[])"/>
	public string Table { get; }

	/// <summary>
	/// The custom properties the table is given — the width of each shown
	/// column, and the whole.
	/// </summary>
	public string Style => _style ??= Written();

	/// <summary>
	/// The width the column named has — its own one if it has one, its declared
	/// default otherwise — and <c>null</c> for a column not shown or for the last one,
	/// which takes what is left.
	/// </summary>
	public int? WidthOf(string key)
	{
		var shown = Shown;

		// Reading Shown first fills _shownAt, which the null-forgiving read relies on.
		if (!_shownAt!.TryGetValue(key, out var place) || place == shown.Length - 1)
		{
			return null;
		}

		return _widths.TryGetValue(key, out var width) ? width : shown[place].Width;
	}

	/// <summary>
	/// Takes over the widths given, the whole at once; <c>null</c> drops every width of
	/// its own. The same dictionary again changes nothing.
	/// </summary>
	public void Take(IReadOnlyDictionary<string, int>? given)
	{
		if (ReferenceEquals(given, _given))
		{
			return;
		}

		_given = given;
		// The dictionary is copied, so Resized never writes into the one given. Passing that same
		// instance again keeps the dragged widths.
		_widths = given is null
			? new Dictionary<string, int>(StringComparer.Ordinal)
			: new Dictionary<string, int>(given, StringComparer.Ordinal);
		// What is written follows _widths.
		_style = null;
	}

	internal int[] WidthsShown()
	{
		var shown = Shown;
		var widths = new int[shown.Length];

		for (var place = 0; place < shown.Length; place++)
		{
			var (key, declared) = shown[place];

			// The last column always reports its declared width. Any width of its own is ignored
			// because it fills the rest.
			widths[place] = place == shown.Length - 1
				? declared
				: _widths.GetValueOrDefault(key, declared);
		}

		return widths;
	}

	/// <summary>Switches off the columns named, the whole set at once.</summary>
	public void Hide(IReadOnlySet<string>? hidden)
	{
		var set = hidden ?? None;

		// Compared by reference only. A new set, even with the same members, rebuilds the shown
		// columns.
		if (ReferenceEquals(set, _hidden))
		{
			return;
		}

		_hidden = set;
		_shown = null;
		_style = null;
	}

	/// <summary>A grip's <em>keep</em>: the width, clamped, written and remembered.</summary>
	public ColumnWidth Resized(string key, int width)
	{
		// An unknown key is still stored. It shows in nothing written until a column with that key
		// is shown.
		width = Math.Clamp(width, TableCell.MinimumWidth, TableCell.MaximumWidth);
		_widths[key] = width;
		_style = null;

		return new ColumnWidth { Table = Table, Column = key, Width = width };
	}

	/// <summary>
	/// What is written after <paramref name="lead"/> pixels of something that sits at the
	/// front of the grid's row.
	/// </summary>
	internal string StyleAfter(int lead)
	{
		// Only a zero or negative lead uses the cached Style. Any other lead is written afresh on
		// every call.
		if (lead <= 0)
		{
			return Style;
		}

		return Written(lead);
	}

	string Written(int lead = 0)
	{
		var shown = Shown;
		var style = new StringBuilder("--table-columns:");
		// The whole counts the lead and the last column's declared width, not what 1fr gives it.
		// Lead 40 with a 100 and b 200 gives "--table-columns: 40px 100px minmax(200px, 1fr);
		// --table-width: 340px".
		var whole = lead;

		if (lead > 0)
		{
			style.Append(CultureInfo.InvariantCulture, $" {lead}px");
		}

		for (var place = 0; place < shown.Length; place++)
		{
			var (key, declared) = shown[place];
			var last = place == shown.Length - 1;

			// What a column has of its own — what a drag or a memory is — fills its
			// slot; the last one takes what is left.
			var width = last
				? declared
				: _widths.TryGetValue(key, out var dragged) ? dragged : declared;

			whole += width;

			if (last)
			{
				style.Append(CultureInfo.InvariantCulture, $" minmax({width}px, 1fr)");
			}
			else
			{
				style.Append(CultureInfo.InvariantCulture, $" {width}px");
			}
		}

		return style.Append(CultureInfo.InvariantCulture, $"; --table-width: {whole}px").ToString();
	}

	/// <summary>The columns that have a cell in a row — every one but those the user switched off — and where each is.</summary>
	(string Key, int Width)[] Shown
	{
		get
		{
			if (_shown is null)
			{
				// Hidden keys that no column has are ignored. With every column hidden, the style
				// lists no tracks and --table-width is just the lead.
				_shown = _columns.Where(column => !_hidden.Contains(column.Key)).ToArray();

				_shownAt = new Dictionary<string, int>(_shown.Length, StringComparer.Ordinal);

				for (var place = 0; place < _shown.Length; place++)
				{
					// With a duplicate key, the later place wins here.
					_shownAt[_shown[place].Key] = place;
				}
			}

			return _shown;
		}
	}

	/// <summary>Nothing is switched off — every column has a cell.</summary>
	static readonly IReadOnlySet<string> None = new HashSet<string>(StringComparer.Ordinal);
}
