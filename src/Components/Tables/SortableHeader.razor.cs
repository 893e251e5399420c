using System.Collections.Immutable;
using System.ComponentModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Jalronor.Sdk.Ui.Primitives.Tables;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// A <see cref="Column"/>'s cell in the row of column labels above a
/// <see cref="Table{TItem}"/>: a button that sorts by the column, shows
/// which way and in what position it is sorted, and opens the column
/// menu.
/// </summary>
public sealed class SortableHeader : ComponentBase, IAsyncDisposable
{
	[Inject]
	private Keyboard Keys { get; set; } = default!;

	[Inject]
	private IJSRuntime Script { get; set; } = default!;

	private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Tables/SortableHeader.js";

	/// <summary>
	/// Which column this is — what the sorting is told about when the
	/// reader picks or toggles this one.
	/// </summary>
	[Parameter, EditorRequired]
	public required string Column { get; set; }

	/// <summary>What this column is called on screen.</summary>
	[Parameter, EditorRequired]
	public required string Label { get; set; }

	/// <summary>The sorting currently applied, primary column first.</summary>
	[Parameter, EditorRequired]
	public required TableSort Sort { get; set; }

	/// <summary>
	/// Raised with the next sorting when the reader picks this column or
	/// toggles it.
	/// </summary>
	[Parameter]
	public EventCallback<TableSort> SortChanged { get; set; }

	/// <summary>
	/// Raised with the point to open the column menu at, on a right-click
	/// or the keyboard's menu gesture.
	/// </summary>
	[Parameter]
	public EventCallback<PopupOrigin> OnMenu { get; set; }

	/// <summary>
	/// This column's width, or null to leave it to the Table.
	/// </summary>
	[Parameter]
	public int? Width { get; set; }

	/// <summary>Raised with the width a drag has just settled on.</summary>
	[Parameter]
	public EventCallback<int> OnResize { get; set; }

	private string? AriaSort { get; set; }

	private string? Arrow { get; set; }

	private int? Position { get; set; }

	protected override void OnParametersSet()
	{
		// Sort is compared by reference, so only a new TableSort instance or a different column
		// triggers a recompute.
		if (ReferenceEquals(Sort, _readSort) && Column == _readColumn)
			return;

		_readSort = Sort;
		_readColumn = Column;

		var sorted = Sort.PositionOf(Column);
		// PositionOf is one-based here, since it indexes Columns at at - 1.
		var direction = sorted is { } at
			? (ListSortDirection?)Sort.Columns[at - 1].Direction
			: null;

		// Only the primary column gets aria-sort. Columns sorted second or later report nothing.
		AriaSort = sorted switch
		{
			1 => direction == ListSortDirection.Ascending ? "ascending" : "descending",
			_ => null,
		};

		Arrow = direction switch
		{
			ListSortDirection.Ascending => "general/chevronUp",
			ListSortDirection.Descending => "general/chevronDown",
			_ => null,
		};

		// A single sorted column needs no position number.
		Position = Sort.Columns.Count > 1 ? sorted : null;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<TableCell>(0);
		builder.AddComponentParameter(1, "aria-sort", AriaSort);
		builder.AddComponentParameter(2, "Width", Width);
		builder.AddComponentParameter(3, "Column", Label);
		builder.AddComponentParameter(4, "OnResize", EventCallback.Factory.Create<int>(this, OnResize));
		builder.AddComponentParameter(5, "Class", "sortable-header");
		builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenElement(7, "button");
			content.AddAttribute(8, "id", _id);
			content.AddAttribute(9, "type", "button");
			content.AddAttribute(10, "class", "sortable-header-button");
			content.AddAttribute(11, "data-column", Column);
			content.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));
			content.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
			// Stops the keypress here so elements around the header don't also handle the same
			// Enter or space.
			content.AddEventStopPropagationAttribute(14, "onkeydown", true);
			content.AddAttribute(15, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, PointAsync));
			// The browser's own menu is suppressed only when someone handles OnMenu. Otherwise the
			// right-click behaves as usual.
			content.AddEventPreventDefaultAttribute(16, "oncontextmenu", OnMenu.HasDelegate);
			content.AddEventStopPropagationAttribute(17, "oncontextmenu", OnMenu.HasDelegate);
			content.AddElementReferenceCapture(19, value => _button = value);

			content.OpenElement(20, "span");
			content.AddAttribute(21, "class", "sortable-header-text");
			content.AddContent(23, Label);
			content.CloseElement();

			if (Arrow is { } arrow)
			{
				content.OpenComponent<Icon>(24);
				content.AddComponentParameter(25, "Name", arrow);
				content.CloseComponent();
			}

			if (Position is { } position)
			{
				content.OpenElement(26, "span");
				content.AddAttribute(27, "class", "sortable-header-position");
				content.AddContent(29, position);
				content.CloseElement();
			}

			content.CloseElement();
		}));
		builder.CloseComponent();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// _button is captured only once the button has rendered, so the module is imported and
		// handed the button just once, after the first render.
		if (!firstRender) return;

		var module = await Script.InvokeAsync<IJSObjectReference>("import", TheModule);

		// A header removed before its import resolved has nowhere left to
		// keep the module, so it lets go of it straight away.
		if (_disposed)
		{
			await ScriptModules.LetGoAsync(module);
			return;
		}

		_module = module;
		// The module keeps the same element reference that DisposeAsync passes to "release".
		await _module.InvokeVoidAsync("keep", _button);
	}

	private Task ClickAsync(MouseEventArgs click) =>
		SortChanged.InvokeAsync(Sort.Next(Column, click.ShiftKey));

	/// <summary>
	/// Activates the button by keyboard: Enter and space sort, shift
	/// adding this column to the sorting, and the keyboard's menu gesture
	/// opens the column menu beside the button.
	/// </summary>
	private Task PressAsync(KeyboardEventArgs key)
	{
		// The menu gesture is checked first, so any modifiers it carries aren't turned away by the
		// filter below.
		if (Keys.OpensTheMenu(key))
			return OnMenu.InvokeAsync(PopupOrigin.Beside(_id));

		// Shift is allowed through because it adds this column to the sorting. Alt, ctrl and meta
		// combinations are left to other handlers.
		if (key is not { Key: "Enter" or " " }
			or { AltKey: true } or { CtrlKey: true } or { MetaKey: true })
			return Task.CompletedTask;

		return SortChanged.InvokeAsync(Sort.Next(Column, key.ShiftKey));
	}

	/// <summary>
	/// Opens the column menu at the pointer. The native context menu is
	/// suppressed whenever someone listens for <see cref="OnMenu"/>.
	/// </summary>
	private Task PointAsync(MouseEventArgs click) =>
		OnMenu.InvokeAsync(PopupOrigin.At(click.ClientX, click.ClientY));

	/// <summary>
	/// The id is unique to each header, so PopupOrigin.Beside can find this button among several
	/// headers.
	/// </summary>
	private readonly string _id = $"sortable-header-{Guid.NewGuid():N}";

	private string? _readColumn;
	private TableSort? _readSort;
	private ElementReference _button;

	private IJSObjectReference? _module;
	private bool _disposed;

	public async ValueTask DisposeAsync()
	{
		// Set before awaiting, so an import still pending in OnAfterRenderAsync sees it and lets
		// go of the module itself.
		_disposed = true;

		// Runs whether or not the import has resolved. If it hasn't, _module is still null here.
		await ScriptModules.LetGoAsync(_module, "release", _button);
	}
}
