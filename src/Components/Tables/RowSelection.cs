using System.Buffers;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// The rows selected in a Table, held as sorted, disjoint runs of
/// indexes, together with the anchor a range grows from and the lead it
/// grows toward.
/// </summary>
public sealed class RowSelection
{
	/// <summary>
	/// Nothing selected, with neither an anchor nor a lead.
	/// </summary>
	public static RowSelection None { get; } = new(
		[],
		anchor: null,
		lead: null);

	/// <summary>
	/// Runs stay sorted ascending and disjoint, with a gap of at least one row between neighbours.
	/// RunOf's binary search depends on this, and so does SameAs, which compares runs element by
	/// element.
	/// </summary>
	private readonly (int First, int Last)[] _runs;

	private RowSelection(
		(int First, int Last)[] runs,
		int? anchor,
		int? lead)
	{
		_runs = runs;
		Anchor = anchor;
		Lead = lead;

		// Counted once here because the runs never change. For example, runs (2,4) and (7,7) give
		// 3 + 1 = 4.
		foreach (var (first, last) in runs)
			Count += last - first + 1;
	}

	/// <summary>
	/// How many rows are selected, for the footer's count and for asking
	/// whether there is anything here worth acting on.
	/// </summary>
	public int Count { get; }

	/// <summary>
	/// Every selected index, ascending, produced lazily from the runs.
	/// </summary>
	public IEnumerable<int> Indexes
	{
		get
		{
			foreach (var (first, last) in _runs)
				for (int at = first; at <= last; at++)
					yield return at;
		}
	}

	/// <summary>
	/// The end a range grows from — where the selection started before
	/// shift stretched it — or null when there is no selection at all.
	/// </summary>
	public int? Anchor { get; }

	/// <summary>
	/// The end a range grows toward: the row the arrow keys and shift
	/// actions are seated on.
	/// </summary>
	public int? Lead { get; }

	/// <summary>
	/// A selection of one row — what a bare click leaves behind — with
	/// the anchor seated there too, so that shift has somewhere to grow
	/// from.
	/// </summary>
	public static RowSelection Of(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		return new RowSelection([(index, index)], anchor: index, lead: index);
	}

	/// <summary>
	/// Whether an index is selected at all.
	/// </summary>
	public bool Contains(int index) => RunOf(index) >= 0;

	/// <summary>
	/// This selection with <paramref name="index"/> toggled — what ctrl
	/// adds, and what ctrl takes away again. The anchor and the lead move
	/// to the toggled row.
	/// </summary>
	public RowSelection Toggled(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);

		var runs = new List<(int First, int Last)>(_runs.Length + 1);

		if (RunOf(index) >= 0)
		{
			// Removing a row splits only the run that holds it. The pieces stay in order with a
			// gap where the row was, so nothing needs joining again. For example, toggling 5 out
			// of (3,6) gives (3,4) and (6,6).
			foreach (var (first, last) in _runs)
				if (first <= index && index <= last)
				{
					if (first < index) runs.Add((first, index - 1));
					if (index < last) runs.Add((index + 1, last));
				}
				else
					runs.Add((first, last));
		}
		else
		{
			runs.AddRange(_runs);
			runs.Add((index, index));
			// The new single row may touch a neighbour, so it is joined in. For example, (2,4)
			// plus (5,5) becomes (2,5).
			runs = Joined(runs);
		}

		return new RowSelection(runs.ToArray(), anchor: index, lead: index);
	}

	/// <summary>
	/// A range seated from the anchor to <paramref name="index"/> — what
	/// shift does, the lead going wherever the target is however far it
	/// went past the anchor on either side — or a selection of one if
	/// there is no anchor yet.
	/// </summary>
	public RowSelection ExtendedTo(int index)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		if (Anchor is not { } anchor) return Of(index);

		// Every other run is dropped, so shift replaces the selection rather than adding to it.
		// With anchor 5 and index 2 the result is (2,5), with the lead on 2.
		return new RowSelection(
			[(Math.Min(anchor, index), Math.Max(anchor, index))],
			anchor,
			lead: index);
	}

	/// <summary>
	/// Every row, seated over the lot of them — what ctrl+a does.
	/// </summary>
	public RowSelection All(int count)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(count);
		if (count == 0) return None;

		return new RowSelection(
			[(0, count - 1)],
			anchor: Anchor is { } anchor && anchor < count ? anchor : 0,
			lead: Lead is { } lead && lead < count ? lead : 0);
	}

	/// <summary>
	/// Just the lead's own row, every other row let go — or
	/// <see cref="None"/> when there is no lead.
	/// </summary>
	public RowSelection Collapsed() =>
		Lead is { } lead ? Of(lead) : None;

	/// <summary>
	/// This selection with everything past the end of a Table of
	/// <paramref name="count"/> rows cut back out of it, and the anchor
	/// and the lead dropped where they point past the end.
	/// </summary>
	public RowSelection Within(int count)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(count);

		// The runs are sorted, so checking only the last run tells whether any run reaches past
		// the end. When none does, this same instance is returned.
		bool clipped = _runs.Length > 0 && _runs[^1].Last >= count
			|| Anchor is { } anchor && anchor >= count
			|| Lead is { } lead && lead >= count;

		if (!clipped) return this;

		var runs = new List<(int First, int Last)>(_runs.Length);
		// Runs that start at or past the end are dropped, and a run crossing it is cut. With count
		// 5, (3,8) becomes (3,4).
		foreach (var (first, last) in _runs)
			if (first < count)
				runs.Add((first, Math.Min(last, count - 1)));

		return new RowSelection(
			runs.ToArray(),
			anchor: Anchor is { } a && a < count ? Anchor : null,
			lead: Lead is { } l && l < count ? Lead : null);
	}

	/// <summary>
	/// This selection carried across a change of the Table's rows —
	/// <paramref name="before"/> being the Table as it was, and
	/// <paramref name="after"/> as it is. Each selected row, the anchor
	/// and the lead are found again by their key; rows that are gone are
	/// dropped.
	/// </summary>
	public RowSelection Following<TItem>(TableRows<TItem> before, TableRows<TItem> after)
	{
		ArgumentNullException.ThrowIfNull(before);
		ArgumentNullException.ThrowIfNull(after);
		// The same rows object means nothing moved.
		if (ReferenceEquals(before, after)) return this;

		var indexes = new List<int>(Count);
		foreach (int index in Indexes)
			if (Place(index, before, after) is { } place)
				indexes.Add(place);

		// The anchor and lead are looked up on their own. Either can come back null while selected
		// rows remain.
		return Of(indexes, Place(Anchor, before, after), Place(Lead, before, after));

		static int? Place(int? index, TableRows<TItem> before, TableRows<TItem> after)
		{
			// An index past the old Table's end has no key to read, so it is dropped.
			if (index is not { } here || here >= before.Count) return null;

			int there = after.IndexOf(before.KeyAt(here));
			return there < 0 ? null : there;
		}
	}

	/// <summary>
	/// Whether this holds the same runs, anchor and lead as
	/// <paramref name="other"/>.
	/// </summary>
	internal bool SameAs(RowSelection other) =>
		ReferenceEquals(this, other)
		|| Anchor == other.Anchor
			&& Lead == other.Lead
			&& _runs.AsSpan().SequenceEqual(other._runs);

	/// <summary>
	/// A selection seated on specific indexes, joined into runs where
	/// they're adjacent or repeated.
	/// </summary>
	internal static RowSelection Of(
		IEnumerable<int> indexes,
		int? anchor,
		int? lead)
	{
		var runs = new List<(int First, int Last)>();

		foreach (int index in indexes)
		{
			ArgumentOutOfRangeException.ThrowIfNegative(index);
			runs.Add((index, index));
		}

		return new RowSelection(Joined(runs).ToArray(), anchor, lead);
	}

	/// <summary>
	/// These runs sorted ascending and merged wherever they overlap or
	/// touch, so the same row asked for twice is held only once.
	/// </summary>
	private static List<(int First, int Last)> Joined(List<(int First, int Last)> runs)
	{
		// Sorting on First alone is enough, because the merge below takes the larger Last. For
		// example, (4,4), (1,3) and (2,2) become (1,4).
		runs.Sort((x, y) => x.First.CompareTo(y.First));

		var joined = new List<(int First, int Last)>(runs.Count);

		foreach (var run in runs)
			// A run starting at or right after the end of the one before
			// it joins that one.
			if (joined.Count > 0 && run.First <= joined[^1].Last + 1)
				joined[^1] = (joined[^1].First, Math.Max(joined[^1].Last, run.Last));
			else
				joined.Add(run);

		return joined;
	}

	/// <summary>
	/// Which run holds <paramref name="index"/> — runs never overlap,
	/// so at most one does.
	/// </summary>
	private int RunOf(int index)
	{
		int low = 0;
		int high = _runs.Length - 1;

		while (low <= high)
		{
			// Computing mid this way keeps low + high from overflowing.
			int mid = low + (high - low) / 2;
			var (first, last) = _runs[mid];

			if (index < first) high = mid - 1;
			else if (index > last) low = mid + 1;
			else return mid;
		}

		return -1;
	}
}
