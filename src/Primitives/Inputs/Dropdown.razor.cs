using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// A field to choose one of a few preset options — a closed box carrying its chosen label and a
/// chevron, which on a press reveals a panel of the options.
/// </summary>
public sealed partial class Dropdown : ComponentBase, IAsyncDisposable
{
	/// <summary>The options it offers to choose from, in the order they are shown.</summary>
	[Parameter, EditorRequired]
	public required IReadOnlyList<DropdownOption> Options { get; set; }

	/// <summary>The value of the option that is chosen now.</summary>
	[Parameter]
	public string? Value { get; set; }

	/// <summary>Raised with the value of an option when it is chosen.</summary>
	[Parameter]
	public EventCallback<string> ValueChanged { get; set; }

	/// <summary>
	/// What the field is for — what its box and its panel are called for anyone using it without
	/// seeing the box.
	/// </summary>
	[Parameter, EditorRequired]
	public required string Label { get; set; }

	/// <summary>The id its box takes, so a caption over it can be tied to it. A generated one when omitted.</summary>
	[Parameter]
	public string? Id { get; set; }

	/// <summary>A line of help shown beneath the box, which the box is described by.</summary>
	[Parameter]
	public string? Hint { get; set; }

	/// <summary>The message shown on a tooltip beside the box while its value is invalid.</summary>
	[Parameter]
	public string? Error { get; set; }

	/// <summary>Whether it takes no input.</summary>
	[Parameter]
	public bool Disabled { get; set; }

	/// <summary>Whether it is drawn to sit in a table cell, with its validation tooltip placed below it.</summary>
	[Parameter]
	public bool Cell { get; set; }

	/// <summary>Whether it is drawn in its suggested style.</summary>
	[Parameter]
	public bool Suggested { get; set; }

	/// <summary>Whether its panel can be resized.</summary>
	[Parameter]
	public bool Resizable { get; set; }

	/// <summary>Whether it is drawn compact, without its chevron.</summary>
	[Parameter]
	public bool Compact { get; set; }

	/// <summary>Whether it is drawn in its folding style; not together with <see cref="Compact"/>.</summary>
	[Parameter]
	public bool Folds { get; set; }

	/// <summary>Anything else to hand to its box, a test's id among them.</summary>
	[Parameter(CaptureUnmatchedValues = true)]
	public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

	[Inject]
	private IJSRuntime Script { get; set; } = null!;

	// The id its box is given when none is passed in.
	private readonly string _ownId = $"dropdown-{Guid.NewGuid():N}";
	/// <summary>
	/// A passed-in Id of "size" gives the list "size-list", the tooltip "size-error" and the help
	/// "size-hint".
	/// </summary>
	private string BoxId => Id ?? _ownId;
	private string ListId => BoxId + "-list";
	private string ErrorId => BoxId + "-error";
	private string HintId => BoxId + "-hint";

	private readonly ScriptModule _module = new()
	{
		Path = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js"
	};

	private ElementReference _box;
	private ElementReference _frame;
	private ElementReference _tooltip;
	private ValidationTooltip? _validation;
	/// <summary>
	/// The index of the option the keyboard is on, or -1 while there is none.
	/// </summary>
	private int _active = -1;
	private bool _open;
	private bool _giveFocusBack;

	// The option the Value points at, matched as the parameters are set rather than each time it is drawn.
	private ChosenOption _chosen;

	/// <summary>Gives the box the keyboard, so a keyboard can open it, move through it and pick one.</summary>
	public ValueTask FocusAsync() => _box.FocusAsync();

	public async ValueTask DisposeAsync()
	{
		// Both releases are started before either is awaited, so neither waits on the other.
		ValueTask release = _module.DisposeAsync("release", _box);
		ValueTask validationLeaving = _validation is null ? ValueTask.CompletedTask : _validation.DisposeAsync();
		await release;
		await validationLeaving;
	}

	private ValidationTooltip Validation => _validation ??= new(Script);

	private bool IsInvalid => !string.IsNullOrEmpty(Error);

	private DropdownOption? Chosen => _chosen.Option;

	protected override void OnParametersSet()
	{
		// A field that is disabled while open loses its panel at once.
		if (Disabled)
		{
			_open = false;
		}

		_chosen = _chosen.For(Options, Value);

		// An active option past the end of a shorter list is set back to where an opening would put it.
		if (_active >= Options.Count)
		{
			_active = OptionSteps.Opening(Options, Value);
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// Without the module this render goes no further, so there is no keep call, tooltip or
			// focus handoff.
			if (!await _module.ImportAsync(Script))
			{
				return;
			}

			await _module.CallAsync("keep", _box);
		}

		// Once the module has been released, no more script calls are made.
		if (_module.Disposed)
		{
			return;
		}

		// The tooltip is only made on a first error. Once made, it is still followed after the
		// error clears, so it can be told to leave.
		if (IsInvalid || _validation is not null)
		{
			ValidationPlacement? placement = Cell ? ValidationPlacement.Below : null;
			await Validation.FollowAsync(IsInvalid, _frame, _tooltip, placement);
		}

		if (_giveFocusBack)
		{
			// The flag is cleared before the await, so a render during it does not move the focus
			// again.
			_giveFocusBack = false;
			await _box.FocusAsync();
		}
	}

	/// <summary>
	/// Both present gives "{box}-error {box}-hint". Neither gives null, so the attribute is left
	/// off.
	/// </summary>
	private string? DescribedBy => string.Join(' ', new[] { IsInvalid ? ErrorId : null, Hint is null ? null : HintId }.OfType<string>()) is { Length: > 0 } ids ? ids : null;

	/// <summary>
	/// Compact wins over Folds, so at most one of those two classes is added.
	/// </summary>
	private string States => string.Join(' ', new[]
	{
		_open ? "dropdown-open" : null,
		IsInvalid ? "dropdown-invalid" : null,
		Disabled ? "dropdown-disabled" : null,
		Cell ? "dropdown-cell" : null,
		Suggested ? "dropdown-suggested" : null,
		Compact ? "dropdown-compact" : Folds ? "dropdown-folds" : null
	}.OfType<string>());

	private void Toggle()
	{
		if (_open)
		{
			Close(giveFocusBack: false);
		}
		else
		{
			Open();
		}
	}

	private void Open()
	{
		// The box still takes clicks when disabled, so the opening is refused here.
		if (Disabled)
		{
			return;
		}

		_active = OptionSteps.Opening(Options, Value);
		_open = true;
	}

	// Takes the panel away and, where asked, gives the box the focus back once it has rendered.
	private void Close(bool giveFocusBack)
	{
		_open = false;
		_giveFocusBack = giveFocusBack;
	}

	private void Activate(int index) => _active = index;

	/// <summary>
	/// While the panel is open, the markup stops key presses from bubbling past the dropdown.
	/// </summary>
	private Task PressAsync(KeyboardEventArgs key)
	{
		if (!_open)
		{
			// The arrows, space and enter open the panel; other keys are left alone.
			if (key.Key is "ArrowDown" or "ArrowUp" or " " or "Enter")
			{
				Open();
			}

			return Task.CompletedTask;
		}

		switch (key.Key)
		{
			case "ArrowDown":
				_active = OptionSteps.Step(Options, _active, 1);
				break;
			case "ArrowUp":
				_active = OptionSteps.Step(Options, _active, -1);
				break;
			// With no active option these keys do nothing and the panel stays open.
			case "Enter" or " " when _active >= 0:
				return ChooseAsync(Options[_active]);
			case "Escape":
				Close(giveFocusBack: true);
				break;
			case "Tab":
				// The focus moves on where the key takes it.
				Close(giveFocusBack: false);
				break;
		}

		return Task.CompletedTask;
	}

	private Task ChooseAsync(DropdownOption option)
	{
		// The panel is closed first, so the render the change brings already drops it and returns
		// the focus.
		Close(giveFocusBack: true);
		return ValueChanged.InvokeAsync(option.Value);
	}
}

/// <summary>One option a <see cref="Dropdown"/> can be set to choose.</summary>
public sealed record DropdownOption
{
	/// <summary>What the dropdown's value is set to when it is chosen.</summary>
	public required string Value { get; init; }

	/// <summary>
	/// The short phrase it is shown by, on the box while it is the one chosen and in its own
	/// entry of the panel.
	/// </summary>
	public required string Label { get; init; }

	/// <summary>A line of help for it, where it has one.</summary>
	public string? Hint { get; init; }

	/// <summary>Whether it cannot be chosen.</summary>
	public bool Disabled { get; init; }
}
