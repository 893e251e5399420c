using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Primitives.Tables;

/// <summary>
/// The grip on the right edge of a resizable <see cref="TableCell"/> — a <c>span</c>
/// that the script drags, kept between <see cref="TableCell.MinimumWidth"/> and
/// <see cref="TableCell.MaximumWidth"/>. The grip is reached from the keyboard as
/// well — <c>role="separator"</c>, focusable, advertising its <c>aria-valuenow</c> and
/// <c>aria-valuemin</c>, with <kbd>Alt</kbd>+arrow as the small step. A double click
/// asks the script for a fitting width, and every new width goes to the one place
/// that keeps it.
/// </summary>
internal sealed partial class ColumnGrip : ComponentBase, IAsyncDisposable
{
	/// <summary>
	/// The grip loads the cell's script module, not one of its own.
	/// </summary>
	const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Tables/TableCell.js";

	[Parameter, EditorRequired]
	public required int Width { get; set; }

	/// <summary>
	/// The column it governs, named in the separator's <c>aria-label</c> so the reader
	/// does not announce "separator" and nothing else. Optional — a separator still
	/// has a label of its own (<c>TableCell_Resize</c>).
	/// </summary>
	[Parameter]
	public string? Column { get; set; }

	/// <summary>The new width — the cell keeps it within its minimum and maximum.</summary>
	[Parameter, EditorRequired]
	public required Func<int, Task> OnResize { get; set; }

	[Inject]
	IStringLocalizer<TableCell> Text { get; set; } = null!;

	[Inject]
	IJSRuntime Script { get; set; } = null!;

	readonly ScriptModule _module = new()
	{
		Path = TheModule
	};

	ElementReference _grip;

	DotNetObjectReference<ColumnGrip>? _self;

	bool _kept;

	[JSInvokable("Dragged")]
	public Task DraggedAsync(int width) => OnResize(width);

	public async ValueTask DisposeAsync()
	{
		try
		{
			// Release runs only once keep has been tried for this grip. A grip whose module never
			// loaded just drops the module.
			await (_kept
				? _module.DisposeAsync("release", [_grip])
				: _module.DisposeAsync());
		}
		finally { _self?.Dispose(); }
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!firstRender || !await _module.ImportAsync(Script))
		{
			return;
		}

		// Set before keep is called, so DisposeAsync still releases the grip if keep fails.
		_kept = true;
		_self = DotNetObjectReference.Create(this);

		await _module.CallAsync("keep", _grip, _self, TableCell.MinimumWidth, TableCell.MaximumWidth);
	}

	Task PressAsync(KeyboardEventArgs key)
	{
		// Only Alt with an arrow resizes. Any other key changes nothing.
		if (!key.AltKey)
		{
			return Task.CompletedTask;
		}

		int? step = key.Key switch
		{
			"ArrowLeft" => -TableCell.WidthStep,
			"ArrowRight" => TableCell.WidthStep,
			_ => null
		};

		// A step that clamps back to the current width raises nothing. At Width 60, ArrowLeft
		// gives 44, which clamps to 60.
		if (step is not { } by
			|| Math.Clamp(Width + by, TableCell.MinimumWidth, TableCell.MaximumWidth) == Width)
		{
			return Task.CompletedTask;
		}

		// Handed on unclamped, because the cell clamps it: 1190 + 16 = 1206 reaches the cell,
		// which makes it 1200.
		return OnResize(Width + by);
	}

	async Task FitAsync()
	{
		if (!await _module.ImportAsync(Script))
		{
			return;
		}

		var width = await _module.InvokeAsync<int>(0, "fit", _grip);

		// Only a positive width is handed on. Zero or less leaves the column as it is.
		if (width > 0)
		{
			await OnResize(width);
		}
	}
}
