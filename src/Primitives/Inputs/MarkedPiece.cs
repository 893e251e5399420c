namespace Jalronor.Sdk.Ui.Primitives.Inputs;

internal sealed record MarkedPiece
{
	// The characters this piece covers.
	public required string Text { get; init; }

	// The index of the mark this piece covers, or null for the letters between marks.
	public int? Index { get; init; }
	public TextMarkTone Tone { get; init; }

	// The text cut at each mark's edges: one piece per mark and one for each stretch between them.
	public static IReadOnlyList<MarkedPiece> Of(string text, IReadOnlyList<TextMark> marks)
	{
		List<MarkedPiece> pieces = [];
		int left = 0;
		// Marks must come sorted by start and must not overlap. "abcdef" with one mark at 2 of
		// length 2 gives "ab", "cd" (index 0) and "ef". Empty text without marks gives no pieces.
		for (int index = 0; index < marks.Count; index++)
		{
			TextMark mark = marks[index];
			if (mark.Start > left)
			{
				pieces.Add(new MarkedPiece { Text = text[left..mark.Start] });
			}

			pieces.Add(new MarkedPiece { Text = text[mark.Start..(mark.Start + mark.Length)], Index = index, Tone = mark.Tone });
			left = mark.End;
		}

		if (left < text.Length)
		{
			pieces.Add(new MarkedPiece { Text = text[left..] });
		}

		return pieces;
	}
}
