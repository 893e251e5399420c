namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>What a Table sees of the page a Pagination asked it to show.</summary>
public sealed record TablePage
{
	private readonly int _number = 1;

	/// <summary>Which page, one-based.</summary>
	public required int Number
	{
		get
		{
			return _number;
		}
		init
		{
			// Both properties are required, so init always runs. Zero and negative numbers are
			// rejected here, and the field default of 1 is never seen.
			ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
			_number = value;
		}
	}

	private readonly int _size = 1;

	/// <summary>How many rows a page holds.</summary>
	public required int Size
	{
		get
		{
			return _size;
		}
		init
		{
			ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
			_size = value;
		}
	}
}
