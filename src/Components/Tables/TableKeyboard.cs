using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// How a <see cref="Table{TItem}"/>'s keyboard and clicks work: what
/// each key, and each click, makes of the current
/// <see cref="RowSelection"/>.
/// </summary>
public sealed class TableKeyboard
{
	private readonly Keyboard _keys;

	public TableKeyboard(Keyboard keys)
	{
		ArgumentNullException.ThrowIfNull(keys);
		_keys = keys;
	}

	/// <summary>
	/// What a click on a row leaves behind: that row and nothing else, or
	/// the row toggled with the rest untouched when the toggle modifier is
	/// held, or a range from the anchor to the row with shift held.
	/// </summary>
	/// <remarks>
	/// <paramref name="selection"/> is first cut back to
	/// <paramref name="count"/> rows with <see cref="RowSelection.Within(int)"/>,
	/// because the Table may have shrunk since it was made.
	/// </remarks>
	public RowSelection Clicked(
		RowSelection selection,
		int index,
		MouseEventArgs click,
		int count)
	{
		ArgumentNullException.ThrowIfNull(selection);
		ArgumentNullException.ThrowIfNull(click);
		ArgumentOutOfRangeException.ThrowIfNegative(index);
		// This also rejects every index when count is zero or less.
		ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, count);

		var current = selection.Within(count);

		if (!click.ShiftKey)
			return _keys.Toggles(click)
				? current.Toggled(index)
				: RowSelection.Of(index);

		// With a pre-existing selection, shift+click seats a range from
		// the anchor that's already in place rather than collapsing to a
		// single row; without one, it behaves exactly like selecting the
		// row outright.
		return current.ExtendedTo(index);
	}

	/// <summary>
	/// What a key does against a selection.
	/// </summary>
	/// <param name="selection">The selection as it stands.</param>
	/// <param name="key">The key, and whichever modifiers ride along.</param>
	/// <param name="count">The Table's populated rows, sorted and filtered.</param>
	/// <returns>What the selection is now — null where this key had nothing to say.</returns>
	public RowSelection? Pressed(
		RowSelection selection,
		KeyboardEventArgs key,
		int count)
	{
		ArgumentNullException.ThrowIfNull(selection);
		ArgumentNullException.ThrowIfNull(key);
		ArgumentOutOfRangeException.ThrowIfNegative(count);
		if (count == 0) return null;

		// Shed anything past the end of the Table as it is now, because
		// every answer below reads the selection against that.
		var current = selection.Within(count);

		// Select-all is tried before the modifier check below, because its chord carries a
		// modifier that would otherwise return null.
		if (_keys.SelectsAll(key))
			return current.All(count);

		if (key is { CtrlKey: true } or { MetaKey: true } or { AltKey: true })
			return null;

		// The lead, or -1 where there is none.
		int focused = current.Lead ?? -1;
		int last = count - 1;

		switch (key.Key)
		{
			// Escape lets go of every row but the lead's own, and only
			// when there is more than one row to let go of.
			case "Escape":
				// With one row or none selected, Escape has nothing to let go of.
				return current.Count > 1 ? current.Collapsed() : null;

			// Space toggles the lead's row, or selects the first row when
			// there is no lead yet. With shift it does nothing.
			case " " when !key.ShiftKey:
				// Shift+space misses both cases here and no arrow matches it below, so it returns
				// null.
				return focused >= 0 ? current.Toggled(focused) : RowSelection.Of(0);
		}

		int? next = key.Key switch
		{
			"ArrowDown" => focused >= 0 ? Math.Min(focused + 1, last) : 0,
			"ArrowUp" => focused >= 0 ? Math.Max(focused - 1, 0) : last,
			"Home" => 0,
			"End" => last,
			_ => null,
		};

		// With shift the anchor stays where it is and only the lead moves. Without shift a single
		// row is selected.
		return next is not { } index
			? null
			: key.ShiftKey
				? current.ExtendedTo(index)
				: RowSelection.Of(index);
	}
}
