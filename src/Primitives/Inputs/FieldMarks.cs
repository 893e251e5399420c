namespace Jalronor.Sdk.Ui.Primitives.Inputs;

// A field's text with the marks found in it and the pieces it is cut into for showing them.
internal sealed record FieldMarks
{
	public required string Text { get; init; }
	public required IReadOnlyList<TextMark> Marks { get; init; }
	public required IReadOnlyList<MarkedPiece> Pieces { get; init; }

	public static FieldMarks Plain(string text) => new()
	{
		Text = text,
		Marks = [],
		Pieces = text.Length == 0 ? [] : [new MarkedPiece { Text = text }]
	};

	// The same marks carried onto an edited text: those wholly before the change are kept, those
	// wholly after it are moved by the change in length, and those it touches are dropped.
	public FieldMarks CarriedTo(string text)
	{
		ReadOnlySpan<char> from = Text.AsSpan();
		ReadOnlySpan<char> to = text.AsSpan();
		int prefix = from.CommonPrefixLength(to);
		// The common end is kept from overlapping the common start. "cat hat" to "cat that" gives
		// prefix 4, trailing 3, changeEnd 4 and lengthening 1, so a mark on "hat" moves from 4 to
		// 5.
		int suffix = Math.Min(from.Length, to.Length) - prefix;
		int trailing = 0;
		while (trailing < suffix && from[^(1 + trailing)] == to[^(1 + trailing)])
		{
			trailing++;
		}

		int changeEnd = from.Length - trailing;
		int lengthening = to.Length - from.Length;
		List<TextMark> carried = new(Marks.Count);
		foreach (TextMark mark in Marks)
		{
			// A mark ending just where the change begins is kept. One crossing either edge of the
			// change is dropped.
			if (mark.End <= prefix)
			{
				carried.Add(mark);
			}
			else if (mark.Start >= changeEnd)
			{
				carried.Add(mark with { Start = mark.Start + lengthening });
			}
		}

		return new FieldMarks { Text = text, Marks = carried, Pieces = MarkedPiece.Of(text, carried) };
	}

	// Finds the marks in a text on the thread pool, so whatever rendering is going on is not held up.
	public static Task<FieldMarks> FindAsync(TextMarks marks, string text, CancellationToken cancellationToken) =>
		Task.Run(async () =>
		{
			IReadOnlyList<TextMark> found = await marks.InAsync(text, cancellationToken).ConfigureAwait(false);
			return new FieldMarks { Text = text, Marks = found, Pieces = MarkedPiece.Of(text, found) };
		}, cancellationToken);
}
