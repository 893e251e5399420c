/*
 * A text field with a suggestion list. Typing updates Value, raises ValueChanged and hands the
 * text to a spaced search, either the Search parameter or a background search over the options.
 * FoundAsync keeps only results for the current text and maps them back to options by value. Key
 * and arrow-button handlers open, step through, choose or close the list, and confirming raises
 * OnConfirm. A script module is imported after the first render and released on disposal, and a
 * validation tooltip follows the error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

public sealed partial class Combobox : ComponentBase, IAsyncDisposable
{
	private readonly string _ownId = $"combobox-{Guid.NewGuid():N}";
	private readonly ScriptModule _module = new() { Path = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Dropdown.razor.js" };

	private ElementReference _box, _input, _tooltip;
	private ValidationTooltip _validation;
	/// <summary>
	/// Index into Visible of the highlighted option, with -1 meaning none.
	/// </summary>
	private int _active = -1;
	private SpacedSearch _searches;
	private bool _open, _searching;
	/// <summary>
	/// _searchedIn holds the Options instance that the lookup and the found list were built from,
	/// compared by reference.
	/// </summary>
	private IReadOnlyList<DropdownOption> _found, _searchedIn;
	/// <summary>
	/// Built lazily by ByValue and cleared whenever a different Options instance arrives.
	/// </summary>
	private Dictionary<string, DropdownOption> _byValue;

	[Parameter, EditorRequired]
	public required IReadOnlyList<DropdownOption> Options { get; set; }

	[Parameter]
	public string Value { get; set; }

	[Parameter]
	public EventCallback<string> ValueChanged { get; set; }

	[Parameter]
	public EventCallback<string> OnConfirm { get; set; }

	[Parameter, EditorRequired]
	public required string Label { get; set; }

	[Parameter]
	public string Id { get; set; }

	[Parameter]
	public string Error { get; set; }

	[Parameter]
	public bool Disabled { get; set; }

	[Parameter]
	public ValidationPlacement? ValidationPlacement { get; set; }

	[Parameter]
	public bool Folds { get; set; }

	[Parameter]
	public Func<string, CancellationToken, Task<OptionSearchResult>> Search { get; set; }

	[Inject]
	private IJSRuntime Script { get; set; }

	[Inject]
	private TimeProvider Clock { get; set; }

	private string InputId => Id ?? _ownId;
	private string ListId => InputId + "-list";
	private string ErrorId => InputId + "-error";
	private ValidationTooltip Validation => _validation ??= new ValidationTooltip(Script);
	private bool IsInvalid => !string.IsNullOrEmpty(Error);
	private IReadOnlyList<DropdownOption> Visible => _found ?? Options; // The matches once a search has come back, else every option.
	private SpacedSearch Searches => _searches ??= new SpacedSearch(Clock, InvokeAsync, FoundAsync, DispatchExceptionAsync);

	private string States => string.Join(' ', new[]
	{
		Folds ? "combobox-folds" : null, _open ? "combobox-open" : null,
		IsInvalid ? "combobox-invalid" : null, Disabled ? "combobox-disabled" : null
	}.OfType<string>()); // Searching shows through the field's aria-busy instead.

	public ValueTask FocusAsync() => _input.FocusAsync();

	public async ValueTask DisposeAsync()
	{
		_searches?.Dispose(); // First, so no search result comes back once the rest is gone.
		// Both disposals are started before either is awaited, so they run side by side.
		var released = _module.DisposeAsync("release", _input);
		var validationLeaving = _validation?.DisposeAsync() ?? ValueTask.CompletedTask;
		await released;
		await validationLeaving;
	}

	protected override void OnParametersSet()
	{
		// Disabling closes the list and drops any pending search.
		if (Disabled) Close();

		// Options swapped out: what was found matched the old ones, so the search is run again.
		if (!ReferenceEquals(_searchedIn, Options))
		{
			var swapped = _searchedIn != null; // The first time around there's nothing to go stale.
			_searchedIn = Options;
			_byValue = null;
			// Reruns only if results were showing or pending for non-empty text. With three
			// matches for "ab" and new Options, "ab" is searched again over the new list.
			if (swapped && !Disabled && (_found != null || _searching) && Value is { Length: > 0 } left)
			{
				_searching = true;
				Searches.NowAsync(Search ?? SearchTheOptionsAsync, left);
			}
		}

		// The list's shorter than it was.
		if (_active >= Visible.Count) _active = -1;
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			// A failed import ends this first pass without calling keep.
			if (!await _module.ImportAsync(Script)) return;
			await _module.CallAsync("keep", _input);
		}

		if (_module.Disposed) return; // Disposed while the module was being brought in.
		// Once created, the tooltip keeps being told the state, so it can hide after the error
		// clears.
		if (IsInvalid || _validation != null) await Validation.FollowAsync(IsInvalid, _box, _tooltip, ValidationPlacement);
	}

	private Task TypeAsync(string text)
	{
		// Null text becomes empty, so Value.Length below is always readable.
		Value = text ?? string.Empty;
		_active = -1;

		// Emptied text closes the list instead of searching for nothing.
		if (Disabled || Value.Length == 0) Close();
		else
		{
			_searching = true;
			Searches.Ask(Search ?? SearchTheOptionsAsync, Value);
		}

		return ValueChanged.InvokeAsync(Value);
	}

	private Task<OptionSearchResult> SearchTheOptionsAsync(string text, CancellationToken cancellationToken)
	{
		var options = Options;
		var culture = CultureInfo.CurrentCulture; // Read here, not on the background thread.
		// Each option is searched by its label with its value also given, and the token also stops
		// Task.Run from starting a cancelled search.
		return Task.Run(() => OptionSearch.Find(text, options.Select(option => new SearchedOption { Value = option.Value, Label = option.Label, Also = option.Value }), culture, cancellationToken), cancellationToken);
	}

	private Task FoundAsync(OptionSearchResult result)
	{
		_searching = false;

		// Type "ab" then "abc": the "ab" result arrives with Text "ab", no longer equals Value,
		// and is dropped.
		if (Disabled || result.Text != Value)
		{
			// A stale result: only the busy state changes.
			StateHasChanged();
			return Task.CompletedTask;
		}

		var byValue = ByValue();
		var found = new List<DropdownOption>(result.Matches.Count);
		foreach (var match in result.Matches)
			if (byValue.TryGetValue(match.Value, out var option)) found.Add(option);

		_found = found;
		_active = -1;
		// No matches leaves _found empty and the list closed, so Visible is empty until the search
		// is stopped.
		_open = found.Count > 0;
		StateHasChanged();
		return Task.CompletedTask;
	}

	private Dictionary<string, DropdownOption> ByValue()
	{
		if (_byValue == null)
		{
			_byValue = new Dictionary<string, DropdownOption>(Options.Count, StringComparer.Ordinal);
			foreach (var option in Options)
				_byValue.TryAdd(option.Value, option); // The first of two with the same value wins.
		}

		return _byValue;
	}

	private async Task ToggleAsync()
	{
		// The arrow hides an open list...
		if (_open)
		{
			Close();
			return;
		}

		// ...and otherwise opens it and puts focus on the field.
		if (OpenEvery() || (!Disabled && Options.Count == 0))
			await _input.FocusAsync();
	}

	private bool OpenEvery()
	{
		if (Disabled || Options.Count == 0) return false;

		StopSearching();

		// The full list replaces any search results, and the starting highlight comes from the
		// current value.
		_active = OptionSteps.Opening(Options, Value);
		_open = true;
		return true;
	}

	private void ClickField()
	{
		// Only folding fields open on a click, and only when closed.
		if (Folds && !_open) OpenEvery();
	}

	private void Close()
	{
		_open = false;
		_active = -1;
		StopSearching();
	}

	private void StopSearching()
	{
		_searches?.Stop();
		_searching = false;
		// With _found cleared, Visible falls back to every option.
		_found = null;
	}

	private void Activate(int index) => _active = index;

	private Task PressAsync(KeyboardEventArgs key)
	{
		// Closed: the arrows open the list and Enter confirms. Open: the keys work the list.
		if (!_open)
		{
			if (key.Key is "ArrowDown" or "ArrowUp") OpenEvery();
			if (key.Key != "Enter") return Task.CompletedTask;

			StopSearching(); // A search still pending is dropped on confirming.
			return ConfirmAsync();
		}

		switch (key.Key)
		{
			case "ArrowDown":
			case "ArrowUp":
				// The step is +1 for ArrowDown and -1 for ArrowUp, taken over the visible list.
				_active = OptionSteps.Step(Visible, _active, key.Key == "ArrowDown" ? 1 : -1);
				break;


			case "Enter" when _active >= 0:
				return ChooseAsync(Visible[_active]);

			case "Enter":
				// Enter with nothing highlighted keeps the typed text, closes and confirms it.
				return DismissAsync();

			case "Escape":
			// Escape and Tab close without changing or confirming the value.
			case "Tab":
				Close();
				break;
		}
		return Task.CompletedTask;
	}

	private async Task ChooseAsync(DropdownOption option)
	{
		Close();
		// Value is set before both callbacks, so ValueChanged and then OnConfirm both see the
		// chosen value.
		Value = option.Value;
		await ValueChanged.InvokeAsync(option.Value);
		await ConfirmAsync();
	}

	private Task DismissAsync()
	{
		Close();
		return ConfirmAsync();
	}

	/// <summary>
	/// A disabled field never confirms.
	/// </summary>
	private Task ConfirmAsync() => Disabled ? Task.CompletedTask : OnConfirm.InvokeAsync(Value);
}
