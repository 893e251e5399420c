using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.JSInterop;
namespace Jalronor.Sdk.Ui.Components.Editor;
public sealed partial class CodeEditor
{
	/// <summary> What a write sends to the window. </summary>
	private sealed record Written
	{
		/// <summary> Has the text </summary>
		public required string Text { get; init; }
		/// <summary> Tells what the editor has been told </summary>
		public required int Told { get; init; }
		/// <summary> Tells how many times the editor was told when the write was worked out </summary>
		public required int Counted { get; init; }
		/// <summary> Is the told text this write echoes, if any </summary>
		public required string? Echo { get; init; }
		/// <summary> Tells whether the text needs no sending at all </summary>
		public required bool Unchanged { get; init; }
		/// <summary> Has the changes that turn the shown text into this text </summary>
		public required object[][] Changes { get; init; }
	}
	/// <summary> Has the problems as the window draws them, with their counts. </summary>
	private sealed record DrawnProblems
	{
		/// <summary> Has the problems </summary>
		public required CodeEditorProblem[] Problems { get; init; }
		/// <summary> Tells how many errors there are </summary>
		public required int Errors { get; init; }
		/// <summary> Tells how many warnings there are </summary>
		public required int Warnings { get; init; }
		/// <summary> Works out what the window would draw for the problems </summary>
		public static DrawnProblems Of(IReadOnlyList<CodeProblem> problems, int mostDrawnAtOnce)
		{
			// Over mostDrawnAtOnce problems they are sorted by line, then column; a smaller list keeps
			// its given order.
			if (problems.Count > mostDrawnAtOnce)
			{
				var ordered = new List<CodeProblem>();
				ordered.AddRange(problems.OrderBy(problem => problem.Line).ThenBy(problem => problem.Column));
				problems = ordered;
			}
			var drawn = new CodeEditorProblem[problems.Count];
			var errors = 0;
			var warnings = 0;
			for (var index = 0; index < problems.Count; index++)
			{
				drawn[index] = CodeEditorProblem.Of(problems[index]);
				switch (problems[index].Severity)
				{
					case CodeProblemSeverity.Error: errors++; break;
					case CodeProblemSeverity.Warning: warnings++; break;
				}
			}
			return new() { Problems = drawn, Errors = errors, Warnings = warnings };
		}
	}
	/// <summary> Has the marks found in a text, ready for the window. </summary>
	private sealed record FoundMarks
	{
		/// <summary> Has the marks </summary>
		public required TextMarks Marks { get; init; }
		/// <summary> Has the text </summary>
		public required string Text { get; init; }
		/// <summary> Tells what the editor had been told by the time the marks were asked about </summary>
		public required int Told { get; init; }
		/// <summary> Has the pieces </summary>
		public required object[] Pieces { get; init; }
	}
	/// <summary> Tells how long a flashed line stays flashed. </summary>
	public static readonly TimeSpan FlashDuration = TimeSpan.FromSeconds(2);
	/// <summary> Tells how long the marks wait after typing before they are found again. </summary>
	public static readonly TimeSpan MarkedAfter = TimeSpan.FromMilliseconds(300);
}
/// <summary> Phrases the window shows the reader. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Has the phrases the window shows the reader, in the reader's language. </summary>
	private Dictionary<string, string> Phrases => new(StringComparer.Ordinal)
	{
		["Control character"] = Text["CodeEditor_ControlCharacter"],
		["Selection deleted"] = Text["CodeEditor_SelectionDeleted"],
		["Fold line"] = Text["CodeEditor_Fold"],
		["Unfold line"] = Text["CodeEditor_Unfold"],
		["unfold"] = Text["CodeEditor_Unfold"],
		["folded code"] = Text["CodeEditor_Folded"],
		["Completion footer"] = Text["CodeEditor_Completion_Footer"]
	};
}
/// <summary> Takes in the text the window says it holds. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Takes in the changes the window made to its text. </summary>
	[JSInvokable]
	public Task Changed(JsonElement changes, int told)
	{
		// Every report is counted, even an ignored one, so a write worked out before it is known
		// to be out of date.
		_toldCount++;
		// A report made during a write, or against text other than the text held, is ignored.
		if (_writing != 0 || _writes?.Pending == true || told != _heldTold) return Task.CompletedTask;
		var changed = ToldChanges.Read(changes);
		if (changed is null) return Task.CompletedTask;
		var length = ToldChanges.LengthAfter(_heldLength, changed);
		// A length worked out below zero or above int.MaxValue means the changes do not fit the
		// held text, so they are dropped.
		if (length < 0 || length > int.MaxValue) return Task.CompletedTask;
		_heldTold = told + 1;
		_heldLength = (int)length;
		// Changes are applied one after another, each against the text the last one left.
		_taking = TakeChangesAsync(_taking, changed, told + 1);
		return _taking;
	}
	/// <summary> Takes in the whole text the window holds. </summary>
	public Task Changed(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		_toldCount++;
		if (_writing != 0 || _writes?.Pending == true) return Task.CompletedTask;
		text = ToldChanges.HeldAs(text);
		_heldLength = text.Length;
		_taking = TakeTextAsync(_taking, text, ++_heldTold);
		return _taking;
	}
	/// <summary> Takes in the text the window holds, waits for it to be taken in, and submits the text. </summary>
	public async Task Submit(string text)
	{
		await TellAsync(text);
		await OnSubmit.InvokeAsync();
	}
	/// <summary> Takes in the text the window holds, waits for it to be taken in, and saves the text. </summary>
	public async Task Save(string text)
	{
		await TellAsync(text);
		await OnSave.InvokeAsync();
	}
	/// <summary> Takes in the text the window holds, waits for it to be taken in, and formats the text. </summary>
	public async Task Format(string text)
	{
		await TellAsync(text);
		await OnFormat.InvokeAsync();
	}
	private async Task TellAsync(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		await TakenAsync();
		// The whole text is taken in only when it differs from what is shown, so a submit, save or
		// format does not report an unchanged text.
		if (!string.Equals(ToldChanges.HeldAs(text), Shown, StringComparison.Ordinal)) await Changed(text);
	}
	/// <summary> Takes in the text after what was being taken in before. </summary>
	private async Task TakeTextAsync(Task before, string text, int told)
	{
		await AfterTakingAsync(before);
		if (!_disposed) await TakeAsync(text, told);
	}
	/// <summary> Tells the text the editor holds and what the editor has been told. </summary>
	internal (string Shown, int Told) Held
	{
		get => (Shown, _heldTold);
	}
	private string Shown
	{
		get
		{
			if (_appended.Count > 0)
			{
				var with = new string[_appended.Count + 1];
				// Text appended since the last read is joined to the shown text here, all at once,
				// on first read.
				with[0] = _shown ?? Given;
				_appended.CopyTo(with, 1);
				_shown = string.Concat(with);
				_appended.Clear();
			}
			return _shown ?? Given;
		}
	}
	/// <summary> Tells the text the editor is given. </summary>
	private string Given => Content?.Text ?? Value ?? string.Empty;
	/// <summary> Applies changes to the text after what was being taken in before. </summary>
	private async Task TakeChangesAsync(Task before, TextChange[] changes, int told)
	{
		await AfterTakingAsync(before);
		var shown = Shown;
		// The changes are applied on the thread pool; a null result means they could not be
		// applied, and they are dropped.
		var text = await Work.RunAsync("changes", _ => ToldChanges.Apply(shown, changes), CancellationToken.None);
		if (text is null || _disposed) return;
		await TakeAsync(text, told);
	}
	/// <summary> Waits for the taking in </summary>
	private Task TakenAsync() => _taking.IsCompleted ? Task.CompletedTask : AfterTakingAsync(_taking);
	/// <summary> Waits for a taking in to settle without sending an error on to the one waiting. </summary>
	private static async Task AfterTakingAsync(Task taking) => await taking.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext | ConfigureAwaitOptions.SuppressThrowing);
	/// <summary> Tells the editor the text it now holds. </summary>
	private async Task TakeAsync(string text, int told)
	{
		_shown = text;
		_appended.Clear();
		_shownTyped = true;
		_shownTold = told;
		if (ValueChanged.HasDelegate)
		{
			// At most MostTold, 256, reported texts are kept, dropping the oldest; texts are kept
			// only when someone listens for changes.
			if (_told.Count == MostTold) _told.RemoveAt(0);
			_told.Add(text);
		}
		await ValueChanged.InvokeAsync(text);
		DrawMarks(text, told, spaced: true);
	}
}
/// <summary> Takes in the things the window invokes on its own. </summary>
public sealed partial class CodeEditor
{
	[JSInvokable]
	public async Task Submit()
	{
		await TakenAsync();
		await OnSubmit.InvokeAsync();
	}
	[JSInvokable]
	public async Task Save()
	{
		await TakenAsync();
		await OnSave.InvokeAsync();
	}
	[JSInvokable]
	public Task Compare() => OnCompare.InvokeAsync();
	[JSInvokable]
	public async Task Format()
	{
		await TakenAsync();
		await OnFormat.InvokeAsync();
	}
	[JSInvokable]
	public Task Find(string selected) => OnFind.InvokeAsync(selected);
	public async ValueTask<string> SelectedPieceAsync() =>
		_module is null ? string.Empty : await _module.InvokeAsync<string>("selectedPiece", _host) ?? string.Empty;
	[JSInvokable]
	public Task Replace(string selected) => OnReplace.InvokeAsync(selected);
	[JSInvokable]
	public Task Found(SearchMatches found) => OnFound.InvokeAsync(found);
	[JSInvokable]
	public Task EndInView() => OnEndInView.InvokeAsync();
	/// <summary> Tells the documentation there is at the place, when there is any. </summary>
	[JSInvokable("Describe")]
	public async Task<CodeDocumentation?> DescribeAtAsync(int line, int column)
	{
		await TakenAsync();
		// The text is read after the taking in settles, so the place asked about refers to the
		// latest text.
		return Describe is null ? null : await Describe(new() { Text = Shown, Line = line, Column = column });
	}
	/// <summary> Says what a mark means and keeps what it does for when the reader acts on it. </summary>
	[JSInvokable("DescribeMark")]
	public async Task<TextMarkHint?> DescribeMarkAsync(int start, int length, string tone)
	{
		// Cleared first, so if the description fails or finds nothing, Act does nothing.
		_action = null;
		await TakenAsync();
		if (Marks is not { } marks) return null;
		var text = Shown;
		var mark = new TextMark
		{
			Start = start,
			Length = length,
			Tone = Enum.TryParse(tone, out TextMarkTone read) ? read : default
		};
		var description = await Task.Run(() => marks.Describe(mark, text, CancellationToken.None));
		_action = description?.Action;
		return description is null ? null : TextMarkHint.Of(description);
	}
	/// <summary> Acts on the mark that was last described, when it has an action. </summary>
	[JSInvokable]
	public Task Act() => _action?.OnClick.InvokeAsync() ?? Task.CompletedTask;
	/// <summary> Tells the completion there is at the place, when there is one. </summary>
	[JSInvokable("Complete")]
	public async Task<CodeCompletion?> CompleteAtAsync(int line, int column)
	{
		await TakenAsync();
		return Complete is null ? null : await Complete(new() { Text = Shown, Line = line, Column = column });
	}
}
/// <summary> Searches the text the window shows for what is asked of it. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Finds what matches the query in the text. </summary>
	public async ValueTask<SearchMatches> FindAsync(Ui.Components.Forms.SearchQuery query)
	{
		ArgumentNullException.ThrowIfNull(query);
		return await MatchesAsync("find", _host, query.Text, query.MatchCase, query.Regex);
	}
	/// <summary> Selects the next match. </summary>
	public ValueTask<SearchMatches> FindNextAsync() => StepAsync("next");
	/// <summary> Selects the previous match. </summary>
	public ValueTask<SearchMatches> FindPreviousAsync() => StepAsync("previous");
	/// <summary> Replaces the match the reader has selected and selects the next one. </summary>
	public ValueTask<SearchMatches> ReplaceAsync(string replacement, bool preserveCase) => MatchesAsync("replace", _host, replacement, preserveCase);
	/// <summary> Replaces every match the editor has found and tells how many it has replaced. </summary>
	public async ValueTask<int> ReplaceAllAsync(string replacement, bool preserveCase) =>
		_module is null ? 0 : await _module.InvokeAsync<int>("replaceAll", _host, replacement, preserveCase);
	/// <summary> Drops the selected match from the matches without replacing it. </summary>
	public ValueTask<SearchMatches> ExcludeAsync() => StepAsync("exclude");
	/// <summary> Brings back everything the last replace all replaced. </summary>
	public ValueTask<SearchMatches> UndoAsync() => StepAsync("undoReplaceAll");
	/// <summary> Stops the editor's search. </summary>
	public async ValueTask StopFindingAsync()
	{
		if (_module is not null) await _module.InvokeVoidAsync("stopFinding", _host);
	}
}
/// <summary> Lets the window settle. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Lets the window finish any motion it has been ordered to make. </summary>
	public async ValueTask SettleAsync()
	{
		if (_module is not null) await _module.InvokeVoidAsync("settle", _host);
	}
}
/// <summary> Moves between problems, focuses the window and flashes lines. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Asks the window for the problem that comes after the one the window is on. </summary>
	public async Task NextProblemAsync()
	{
		if (_module is not null) await _module.InvokeVoidAsync("nextProblem", _host);
	}
	/// <summary> Asks the window for the problem that comes before the one the window is on. </summary>
	public async Task PreviousProblemAsync()
	{
		if (_module is not null) await _module.InvokeVoidAsync("previousProblem", _host);
	}
	/// <summary> Focuses the window now, or once it has been made. </summary>
	public async ValueTask FocusAsync()
	{
		if (_module is null || _loading)
		{
			_focusWhenMade = true;
			return;
		}
		await _module.InvokeVoidAsync("focus", _host);
	}
	/// <summary> Asks the window to flash the lines given, and completes once they have been flashed. </summary>
	public Task FlashLinesAsync(IReadOnlyList<int> lines)
	{
		ArgumentNullException.ThrowIfNull(lines);
		if (lines.Count == 0 || _disposed) return Task.CompletedTask;
		_toFlash.AddRange(lines);
		// Every request made before the next flash waits on the same completion.
		_flashed ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
		return RenderToFlashAsync(_flashed.Task);
	}
}
/// <summary> Appends text to what the window holds without the rest of the text being sent again. </summary>
public sealed partial class CodeEditor
{
	/// <summary> Appends the text given to the window at the end of what it holds. </summary>
	public Task AppendAsync(string text, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(text);
		cancellationToken.ThrowIfCancellationRequested();
		// Nothing to send, and a disposed editor holds no window to send it to.
		if (text.Length == 0 || _disposed) return Task.CompletedTask;
		// Appends go one after another.
		_appending = AppendAfterAsync(_appending, ToldChanges.HeldAs(text), cancellationToken);
		return _appending;
	}
	private async Task AppendAfterAsync(Task before, string text, CancellationToken cancellationToken)
	{
		await AfterTakingAsync(before);
		// Waiting here can be cancelled, but the sending below cannot, once it has started.
		await _whole.Task.WaitAsync(cancellationToken);
		// Letting the text be written after it has been sent to the window would send it twice.
		if (_writes?.Pending == true) await AfterTakingAsync(_writes.FlushAsync());
		await TakenAsync();
		cancellationToken.ThrowIfCancellationRequested();
		if (_disposed) return;
		// The append goes against the told count the shown text had before it.
		var told = _shownTold;
		_appended.Add(text);
		_shownTyped = false;
		_told.Clear();
		_toldCount++;
		_heldTold = _toldCount;
		_shownTold = _toldCount;
		_heldLength += text.Length;
		// The window telling the appended text back must not be taken in as a change.
		_writing++;
		try { await CallAsync("append", _host, text, told); }
		finally { _writing--; }
		_heldTold = _toldCount;
		_shownTold = _toldCount;
		// Appended text changes what marks cover, so they are found again at once.
		if (Marks is not null) DrawMarks(Shown, _shownTold, spaced: false);
	}
}
