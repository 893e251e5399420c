using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Tables;

/// <summary>
/// A cell in a <see cref="TableRow"/>, and — when it is resizable — the grip on
/// its right edge that gives its width back: a standalone element, focusable, advertising its
/// <c>aria-valuenow</c> and <c>aria-valuemin</c>, with <kbd>Alt</kbd>+arrow as the small
/// step.
/// </summary>
public sealed partial class TableCell : ComponentBase
{
	/// <summary>The least width a dragged column keeps.</summary>
	public const int MinimumWidth = 60;

	/// <summary>The most width a dragged column takes.</summary>
	public const int MaximumWidth = 1200;

	/// <summary>How far one <kbd>Alt</kbd>+arrow moves a column.</summary>
	public const int WidthStep = 16;

	/// <summary>The name the place of a cell's column cascades under.</summary>
	internal const string PlaceOfTheColumn = "Jalronor.Sdk.Ui.TableCell.Column";

	[Parameter]
	public string? Class { get; set; }

	[Parameter]
	public int? Width { get; set; }

	/// <summary>The column's name, said in the grip's label.</summary>
	[Parameter]
	public string? Column { get; set; }

	/// <summary>
	/// The new width, kept between <see cref="MinimumWidth"/> and <see cref="MaximumWidth"/>.
	/// </summary>
	[Parameter]
	public EventCallback<int> OnResize { get; set; }

	/// <summary>Whether the cell has a grip: it has a width and someone to tell the new one.</summary>
	private bool Resizable => Width is not null && OnResize.HasDelegate;

	[Parameter]
	public string? Title { get; set; }

	[Parameter]
	public RenderFragment? ChildContent { get; set; }

	[Parameter(CaptureUnmatchedValues = true)]
	public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

	/// <summary>Supplied by a header <see cref="TableRow"/>.</summary>
	[CascadingParameter(Name = Primitives.Tables.TableRow.HeaderOfTheRow)]
	bool Header { get; set; }

	/// <summary>The place of the cell's column, cascaded under <see cref="PlaceOfTheColumn"/>.</summary>
	[CascadingParameter(Name = PlaceOfTheColumn)]
	int ColumnPlace { get; set; }

	string Classes { get; set; } = "table-cell";

	string? ColumnIndex { get; set; }

	string? Role => Header ? "columnheader" : "gridcell";

	IReadOnlyDictionary<string, object>? _attributesRead;

	RenderFragment? _grip;

	/// <summary>
	/// The fragment is built once. WriteGrip reads Width and Column each time it renders, so caching it
	/// freezes neither.
	/// </summary>
	RenderFragment? Grip => _grip ??= WriteGrip;

	Func<int, Task>? _resize;

	void WriteGrip(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ColumnGrip>(0);
		// A cell with no width gives the grip the minimum, 60, as its aria-valuenow.
		builder.AddComponentParameter(1, nameof(ColumnGrip.Width), Width ?? MinimumWidth);
		builder.AddComponentParameter(2, nameof(ColumnGrip.Column), Column);
		// Created once, so every render hands the grip the same delegate.
		builder.AddComponentParameter(3, nameof(ColumnGrip.OnResize), _resize ??= ResizeAsync);
		builder.CloseComponent();
	}

	/// <summary>Hands a new width on, kept between the minimum and the maximum.</summary>
	public Task DraggedAsync(int width) => ResizeAsync(width);

	/// <remarks>
	/// Attributes whose name would put two roles on this cell surrender here, at the
	/// parameter, instead of as a duplicate attribute in the page.
	/// </remarks>
	protected override void OnParametersSet()
	{
		// The keys are scanned only when a different dictionary instance arrives.
		if (!ReferenceEquals(AdditionalAttributes, _attributesRead))
		{
			_attributesRead = AdditionalAttributes;

			foreach (var name in AdditionalAttributes?.Keys ?? [])
			{
				if (string.Equals(name, "role", StringComparison.OrdinalIgnoreCase))
				{
					// Cleared before throwing, so the same dictionary is checked again next time
					// instead of passing as already read.
					_attributesRead = null;

					throw new InvalidOperationException(
						$"A cell of a table was given the attribute '{name}', which it writes itself from the parameter {nameof(TableRow.Header)} of its {nameof(TableRow)}.");
				}
			}
		}

		// _classed forces the first pass, even when Header false and a null Class already equal
		// the defaults.
		if (!_classed || Header != _header || !string.Equals(Class, _class, StringComparison.Ordinal))
		{
			_classed = true;
			_class = Class;
			_header = Header;

			// Header true with Class "wide" gives "table-cell table-cell-header wide". A blank
			// Class adds nothing.
			Classes = $"table-cell{(Header ? " table-cell-header" : null)}{(string.IsNullOrWhiteSpace(Class) ? null : $" {Class}")}";
		}

		// _place starts at 0, which means "no place", so a cell cascaded 0 keeps a null
		// ColumnIndex and writes no aria-colindex.
		if (ColumnPlace != _place)
		{
			_place = ColumnPlace;
			ColumnIndex = ColumnPlace > 0 ? ColumnPlace.ToString(CultureInfo.InvariantCulture) : null;
		}
	}

	bool _header;

	bool _classed;

	string? _class;

	int _place;

	/// <summary>
	/// 30 becomes 60 and 1500 becomes 1200 before the callback sees them.
	/// </summary>
	Task ResizeAsync(int width) => OnResize.InvokeAsync(Math.Clamp(width, MinimumWidth, MaximumWidth));
}
