/*
 * A Blazor component that loads a script module on its host element and keeps the window's text,
 * settings, problems, hints, marks and flashed lines in step with its parameters. MountAsync runs
 * on the first render and sends the starting text, in parts when it is longer than MostSentAtOnce.
 * After that, OnParametersSet notes a given text to write and OnAfterRenderAsync sends it through
 * _writes. CompareAsync works out a diff on the thread pool and WriteAsync applies it. Texts the
 * editor passed to ValueChanged are kept in _told, so a given text that echoes one is not written
 * back, and _toldCount with _heldTold numbers each text so that stale reports and results are
 * dropped. DisposeAsync stops the workers, lets the module go once the mount call has settled, and
 * releases anyone waiting on an append or a flash.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
namespace Jalronor.Sdk.Ui.Components.Editor;
/// <summary> A code editor over a script editor in the page, kept in step with its text. </summary>
public sealed partial class CodeEditor : ComponentBase, IAsyncDisposable
{
	internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Editor/CodeEditor.js";
	/// <summary>
	/// Caps _told: once it holds 256 reported texts, TakeAsync drops the oldest, so older echoes
	/// are no longer recognised.
	/// </summary>
	private const int MostTold = 256;
	/// <summary>
	/// Largest number of characters sent in one call. A longer text is sent in parts by SendAsync,
	/// its calls run on the thread pool, and OnParametersSet matches it against told texts by
	/// reference only.
	/// </summary>
	internal const int MostSentAtOnce = 65536;
	/// <summary>
	/// Problems over this count are sorted before drawing, and problems and hints over it are sent
	/// in batches of this size.
	/// </summary>
	internal const int MostDrawnAtOnce = 512;
	/// <summary>
	/// Put as an attribute on every element BuildRenderTree opens.
	/// </summary>
	private const string Scope = "b-3a4jw2p5vx";
	/// <summary> The kind, state and icon of each glyph the window copies from. </summary>
	private static readonly (string Kind, string State, string Icon)[] Glyphs =
	[
		("data-fold-glyph", "open", "general/chevronDown"),
		("data-fold-glyph", "folded", "general/chevronRight"),
		("data-problem-glyph", "error", "status/error"),
		("data-problem-glyph", "warning", "status/warning"),
		("data-problem-glyph", "arrow-up-error", "tooltip/arrowUpError"),
		("data-problem-glyph", "arrow-up-warning", "tooltip/arrowUpWarning"),
		("data-problem-glyph", "arrow-down-error", "tooltip/arrowDownError"),
		("data-problem-glyph", "arrow-down-warning", "tooltip/arrowDownWarning"),
		("data-problem-glyph", "arrow-up-info", "tooltip/arrowUpInfo"),
		("data-problem-glyph", "arrow-down-info", "tooltip/arrowDownInfo"),
		("data-completion-glyph", "field", "nodes/property"),
		("data-completion-glyph", "value", "nodes/enum")
	];
	/// <summary> Writes worked-out text to the window. </summary>
	private SpacedAsk<Written>? _writes;
	/// <summary> Works out the problems to draw. </summary>
	private SpacedAsk<DrawnProblems>? _problemsWorked;
	/// <summary> Works out the hints to draw. </summary>
	private SpacedAsk<CodeEditorHint[]>? _hintsWorked;
	/// <summary>
	/// Finds marks; its results wait MarkedAfter when the ask is spaced.
	/// </summary>
	private SpacedAsk<FoundMarks>? _marksFound;
	/// <summary>
	/// Texts passed to ValueChanged, oldest first; cleared by every write and append, because the
	/// window then holds a text none of them describes.
	/// </summary>
	private readonly List<string> _told = [];
	/// <summary>
	/// Raised by every report from the window, even an ignored one, and by every write and append.
	/// WriteAsync compares it with Written.Counted to see whether anything was told after the diff
	/// was worked out.
	/// </summary>
	private int _toldCount;
	/// <summary>
	/// The told number the next change report must carry. Changed drops any other, so changes
	/// worked against an older text are never applied.
	/// </summary>
	private int _heldTold;
	/// <summary>
	/// Length of the window's text as last known; a change set giving a negative or oversized
	/// length is refused.
	/// </summary>
	private int _heldLength;
	/// <summary>
	/// Told number that goes with the shown text; it is sent with writes and marks.
	/// </summary>
	private int _shownTold;
	/// <summary>
	/// Appended pieces not yet joined; Shown joins them into _shown when read.
	/// </summary>
	private readonly List<string> _appended = [];
	private Task _appending = Task.CompletedTask;
	private Task _taking = Task.CompletedTask;
	/// <summary>
	/// True while a starting text longer than one part is still being sent; drawing, flashing,
	/// focusing and writing wait until it ends.
	/// </summary>
	private bool _loading;
	/// <summary>
	/// Completed once the mount has sent the whole text, or on disposal; appends wait on it.
	/// </summary>
	private readonly TaskCompletionSource _whole = new(TaskCreationOptions.RunContinuationsAsynchronously);
	/// <summary>
	/// Above zero while a write or append is being sent, so Changed ignores the window's reports
	/// meanwhile.
	/// </summary>
	private int _writing;
	private int _errors;
	private int _warnings;
	/// <summary>
	/// Shared by every FlashLinesAsync caller since the last flash, and completed after the next
	/// flash call or on disposal.
	/// </summary>
	private TaskCompletionSource? _flashed;
	private readonly List<int> _toFlash = [];
	private ElementReference _host;
	private IJSObjectReference? _module;
	private DotNetObjectReference<CodeEditor>? _self;
	/// <summary>
	/// Kept so DisposeAsync waits for a long mount call before letting the module go.
	/// </summary>
	private Task _mountCalled = Task.CompletedTask;
	private string? _given;
	private string? _shown;
	private bool _shownTyped;
	/// <summary>
	/// A given text waiting for a render after the mount to be written.
	/// </summary>
	private string? _toWrite;
	/// <summary>
	/// This field and the five after it hold the last settings sent to the window;
	/// OnAfterRenderAsync sends a setting again only when its parameter differs.
	/// </summary>
	private CodeLanguage _spoken;
	private bool _locked;
	private bool _markedInvalid;
	private bool _focusWhenMade;
	private string? _named;
	private bool _mapped;
	private bool _folding;
	/// <summary>
	/// Problems list last worked out, compared by reference; _worked is its result and _drawn the
	/// result last sent.
	/// </summary>
	private IReadOnlyList<CodeProblem>? _workedFor;
	private DrawnProblems? _worked;
	private DrawnProblems? _drawn;
	private Task _problemsSent = Task.CompletedTask;
	/// <summary>
	/// Whether error and warning counts are known; the inspection widget is drawn only then.
	/// </summary>
	private bool _counted;
	private IReadOnlyList<CodeHint>? _hinted;
	private Task _hintsSent = Task.CompletedTask;
	/// <summary>
	/// Text and marks last asked about; found marks are drawn only when they match both by
	/// reference.
	/// </summary>
	private string? _markedText;
	private TextMarks? _markedBy;
	private TextMarkAction? _action;
	/// <summary>
	/// Drives aria-busy until the mount has finished.
	/// </summary>
	private bool _made;
	private bool _disposed;
	[Parameter] public string? Value { get; set; }
	[Parameter] public EditorText? Content { get; set; }
	[Parameter] public EventCallback<string> ValueChanged { get; set; }
	[Parameter] public CodeLanguage Language { get; set; }
	[Parameter, EditorRequired] public required string Label { get; set; }
	[Parameter] public bool ReadOnly { get; set; }
	[Parameter] public bool Invalid { get; set; }
	[Parameter] public EventCallback OnSubmit { get; set; }
	[Parameter] public EventCallback OnSave { get; set; }
	[Parameter] public CodeSelection? Selection { get; set; }
	[Parameter] public EventCallback OnCompare { get; set; }
	[Parameter] public EventCallback OnFormat { get; set; }
	[Parameter] public EventCallback<string> OnFind { get; set; }
	[Parameter] public EventCallback<string> OnReplace { get; set; }
	[Parameter] public EventCallback<SearchMatches> OnFound { get; set; }
	[Parameter] public EventCallback OnEndInView { get; set; }
	[Parameter] public IReadOnlyList<CodeProblem>? Problems { get; set; }
	[Parameter] public IReadOnlyList<CodeHint>? Hints { get; set; }
	[Parameter] public Func<CodeLocation, Task<CodeDocumentation?>>? Describe { get; set; }
	[Parameter] public Func<CodeLocation, Task<CodeCompletion?>>? Complete { get; set; }
	[Parameter] public bool Minimap { get; set; }
	[Parameter] public TextMarks? Marks { get; set; }
	[Parameter] public IReadOnlyList<string> Folded { get; set; } = Array.Empty<string>();
	[Parameter] public bool Foldable { get; set; } = true;
	[Inject] private IJSRuntime Script { get; set; } = default!;
	[Inject] private Keyboard Keys { get; set; } = default!;
	[Inject] private IStringLocalizer<CodeEditor> Text { get; set; } = default!;
	[Inject] private TimeProvider Clock { get; set; } = default!;
	[Inject] private ThreadPoolWork Work { get; set; } = default!;
	/// <inheritdoc/>
	protected override void OnInitialized()
	{
		// Each worker takes a handler for its result and runs it through InvokeAsync. Marks wait
		// MarkedAfter; the others have no delay.
		_writes = new(Clock, TimeSpan.Zero, InvokeAsync, WriteAsync);
		_problemsWorked = new(Clock, TimeSpan.Zero, InvokeAsync, TakeWorkedProblemsAsync);
		_hintsWorked = new(Clock, TimeSpan.Zero, InvokeAsync, TakeWorkedHintsAsync);
		_marksFound = new(Clock, MarkedAfter, InvokeAsync, DrawFoundMarksAsync);
	}
	/// <inheritdoc/>
	protected override void OnParametersSet()
	{
		if ((Value is null) == (Content is null)) throw new InvalidOperationException("The CodeEditor is given its text by either its Value or its Content, and not by both or neither.");
		// Runs before the text checks, which may return early, so a new Problems list is caught
		// even when the text is unchanged.
		WorkOutProblems();
		var given = Given;
		if (ReferenceEquals(given, _given)) return;
		// A long text is matched only by reference. A new reference that matches no told text is
		// written once a text is shown, even if its content is equal.
		if (given.Length > MostSentAtOnce)
		{
			_given = given;
			var at = _told.FindLastIndex(each => ReferenceEquals(each, given));
			// The given text is one the editor itself reported, so it and every older told text
			// are dropped and nothing is written back, nor a write still waiting.
			if (at >= 0) { _told.RemoveRange(0, at + 1); _toWrite = null; }
			else if (_shown is not null) _toWrite = given;
			return;
		}
		// Equal content under a new reference needs nothing.
		if (string.Equals(given, _given, StringComparison.Ordinal)) return;
		_given = given;
		// If the given text is one the editor reported, that one and every older one are dropped
		// and no write is kept. For example, with _told holding a, b and c and a given text equal
		// to b, only c is left.
		var echo = Echoed(given);
		if (echo >= 0)
		{
			_told.RemoveRange(0, echo + 1);
			_toWrite = null;
			return;
		}
		// A text that only differs from the shown text before ToldChanges.HeldAs is treated as the
		// same and is not written, and a write still waiting for the loading is dropped.
		if (_shown is not null) _toWrite = string.Equals(ToldChanges.HeldAs(given), Shown, StringComparison.Ordinal) ? null : given;
	}
	/// <inheritdoc/>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// The first render mounts the window; every later step needs the module.
		if (firstRender)
		{
			await MountAsync();
			return;
		}
		if (_module is null) return;
		// MountAsync sends the starting settings and records them in these fields, so the first
		// render after it sends none again.
		if (_spoken != Language)
		{
			_spoken = Language;
			await CallAsync("speak", _host, Language.ToString());
		}
		if (_locked != ReadOnly)
		{
			_locked = ReadOnly;
			await CallAsync("edit", _host, ReadOnly);
		}
		if (_markedInvalid != Invalid)
		{
			_markedInvalid = Invalid;
			await CallAsync("mark", _host, Invalid);
		}
		if (!string.Equals(_named, Label, StringComparison.Ordinal))
		{
			_named = Label;
			await CallAsync("name", _host, Label);
		}
		if (_mapped != Minimap)
		{
			_mapped = Minimap;
			await CallAsync("map", _host, Minimap);
		}
		if (_folding != Foldable)
		{
			_folding = Foldable;
			await CallAsync("foldable", _host, Foldable);
		}
		// A write waits until the mount has set the shown text and finished loading; until then
		// _toWrite stays for a later render.
		var toWrite = _toWrite;
		if (toWrite is not null && _shown is not null && !_loading)
		{
			_toWrite = null;
			// CompareAsync works out the write, and _writes passes it on to WriteAsync.
			_writes!.NowAsync(ct => CompareAsync(toWrite, ct));
		}
		// While a write is pending, drawing waits; WriteAsync draws once it has written.
		if (_writes?.Pending != true)
		{
			await DrawProblemsAsync();
			await DrawHintsAsync();
			// Marks wait only when the text came from typing and Marks is unchanged; new marks are
			// drawn at once.
			if (Marks is not null) DrawMarks(Shown, _shownTold, _shownTyped && ReferenceEquals(Marks, _markedBy));
			await FlashAsync();
		}
	}
	/// <inheritdoc/>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// A frame holds the editor host, captured into _host, with hidden glyph spans inside, and
		// after the host the inspection widget when counts are known.
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "code-editor-frame");
		builder.AddAttribute(2, Scope);
		builder.OpenElement(3, "div");
		builder.AddAttribute(4, "class", "code-editor " + (Invalid ? "code-editor-invalid" : null));
		builder.AddAttribute(5, "data-language", Language);
		// A null value leaves the attribute out once the mount has finished.
		builder.AddAttribute(6, "aria-busy", _made ? null : "true");
		builder.AddAttribute(7, Scope);
		builder.AddElementReferenceCapture(8, value => _host = value);
		builder.OpenElement(9, "div");
		builder.AddAttribute(10, "class", "code-editor-glyphs");
		builder.AddAttribute(11, "data-fold-glyphs");
		builder.AddAttribute(12, "hidden");
		builder.AddAttribute(13, Scope);
		for (var index = 0; index < Glyphs.Length; index++)
		{
			var (kind, state, icon) = Glyphs[index];
			// Each glyph gets its own region, so sequence numbers 0 to 5 can repeat on every pass
			// of the loop.
			builder.OpenRegion(14);
			if (index > 0) builder.AddMarkupContent(0, "\n");
			builder.OpenElement(1, "span");
			builder.AddAttribute(2, kind, state);
			builder.AddAttribute(3, Scope);
			builder.OpenComponent<Icon>(4);
			builder.AddComponentParameter(5, "Name", icon);
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseRegion();
		}
		builder.CloseElement();
		builder.CloseElement();
		if (Problems is not null && _counted)
		{
			builder.OpenElement(15, "div");
			builder.AddAttribute(16, "class", "code-editor-inspections");
			builder.AddAttribute(17, Scope);
			builder.OpenComponent<InspectionWidget>(18);
			builder.AddComponentParameter(19, "Errors", _errors);
			builder.AddComponentParameter(20, "Warnings", _warnings);
			builder.AddComponentParameter(21, "OnPrevious", EventCallback.Factory.Create(this, new Func<Task>(PreviousProblemAsync)));
			builder.AddComponentParameter(22, "OnNext", EventCallback.Factory.Create(this, new Func<Task>(NextProblemAsync)));
			builder.CloseComponent();
			builder.CloseElement();
		}
		builder.CloseElement();
	}
	/// <summary>
	/// Waits for any taking in, then reads the shown text and counters on the render thread before
	/// the diff runs on the thread pool.
	/// </summary>
	private async Task<Written> CompareAsync(string text, CancellationToken cancellation)
	{
		await TakenAsync();
		var shown = Shown;
		var told = _shownTold;
		var counted = _toldCount;
		var echoes = _told.ToArray();
		return await Work.RunAsync<Written>("diff", _ =>
		{
			// The newest told text equal to the one to write marks it as an echo, and an echo is
			// treated as unchanged.
			var echoed = Array.FindLast(echoes, each => string.Equals(each, text, StringComparison.Ordinal));
			var spoken = echoed is null ? ToldChanges.HeldAs(text) : shown;
			var same = echoed is not null || string.Equals(spoken, shown, StringComparison.Ordinal);
			return new()
			{
				Text = same ? shown : spoken,
				Told = told,
				Counted = counted,
				Echo = echoed,
				Unchanged = same,
				Changes = same ? [] : Pieces(TextDiff.Changes(shown, spoken))
			};
		}, cancellation);
	}
	/// <summary>
	/// Turns each change into a From, To, Insert triple for the window.
	/// </summary>
	private static object[][] Pieces(IReadOnlyList<TextChange> changes)
	{
		var pieces = new object[changes.Count][];
		for (var index = 0; index < changes.Count; index++)
			pieces[index] = [changes[index].From, changes[index].To, changes[index].Insert];
		return pieces;
	}
	/// <summary>
	/// Looks for the newest told text that is the same reference first, and only then for the first
	/// one equal by value; answers -1 when none matches.
	/// </summary>
	private int Echoed(string value)
	{
		for (var index = _told.Count - 1; index >= 0; index--)
			if (ReferenceEquals(_told[index], value)) return index;
		return _told.IndexOf(value);
	}
	private async Task WriteAsync(Written written)
	{
		if (written.Echo is { } echo)
		{
			var at = _told.FindLastIndex(each => ReferenceEquals(each, echo));
			if (at >= 0) _told.RemoveRange(0, at + 1);
		}
		// An unchanged text is skipped only if nothing was told after the diff. For example, with
		// Counted 5 and _toldCount 6, the window reported a change meanwhile, so the shown text is
		// written again.
		if (written.Unchanged && written.Counted == _toldCount) return;
		_shown = written.Text;
		_appended.Clear();
		_shownTyped = false;
		_told.Clear();
		// A new count makes any report the window sends about the older text carry a stale told
		// number.
		_toldCount++;
		_heldTold = _toldCount;
		_shownTold = _toldCount;
		_heldLength = written.Text.Length;
		_writing++;
		try
		{
			var away = written.Text.Length > MostSentAtOnce;
			// When the window's answer to the changes is true, the whole text is sent in parts and
			// then rewritten.
			var applied = away ? await OffTheWindowAsync("write", () => WriteChangesAsync(written)) : await WriteChangesAsync(written);
			if (applied)
			{
				await (away ? OffTheWindowAsync("parts", () => SendAsync(written.Text, 0)) : SendAsync(written.Text, 0));
				await CallAsync("rewrite", _host);
			}
		}
		finally { _writing--; }
		// Reports ignored during the write still raised _toldCount, so both numbers are set again
		// to the current count.
		_heldTold = _toldCount;
		_shownTold = _toldCount;
		if (written.Unchanged) return;
		// Clearing these makes the problems and hints be sent again for the new text.
		_drawn = null;
		_hinted = null;
		await DrawProblemsAsync();
		await DrawHintsAsync();
		DrawMarks(written.Text, _shownTold, false);
		await FlashAsync();
	}
	private async Task SendAsync(string text, int from)
	{
		// Sends the text from the given index in parts, stopping once the editor is disposed.
		while (from < text.Length && !_disposed)
		{
			var to = PartEnd(text, from);
			await CallAsync("receive", _host, text[from..to]);
			from = to;
		}
	}
	private static int PartEnd(string text, int from)
	{
		var to = Math.Min(text.Length, from + MostSentAtOnce);
		// Never ends a part between the halves of a surrogate pair. For example, with 70000
		// characters from 0 the end is 65536, or 65535 when the character at 65535 is a high
		// surrogate.
		if (to < text.Length && char.IsHighSurrogate(text[to - 1])) to--;
		return to;
	}
	private async Task MountAsync()
	{
		var module = await Script.InvokeAsync<IJSObjectReference>("import", TheModule);
		// Disposed while importing: the module is let go and nothing is mounted.
		if (_disposed) { await ScriptModules.LetGoAsync(module); return; }
		var given = Given;
		var value = given.Length <= MostSentAtOnce
			? ToldChanges.HeldAs(given)
			: await Work.RunAsync<string>("held", _ => ToldChanges.HeldAs(given), CancellationToken.None);
		if (_disposed) { await ScriptModules.LetGoAsync(module); return; }
		_module = module;
		_self = DotNetObjectReference.Create(this);
		_shown = value;
		_heldLength = value.Length;
		_shownTyped = false;
		// Given can change during the awaits above; a changed one is kept to be written after the
		// mount.
		var current = Given;
		_toWrite = ReferenceEquals(current, given) ? null : current;
		_spoken = Language;
		_locked = ReadOnly;
		_markedInvalid = Invalid;
		_named = Label;
		_mapped = Minimap;
		_folding = Foldable;
		var first = PartEnd(value, 0);
		_loading = first < value.Length;
		// The mount arguments in order: the first part of the text, or all of it, then settings,
		// selection, platform, phrases, the back reference, folded items, the assists that have
		// handlers, and the loading flag.
		var made = new object?[] { _host, _loading ? value[..first] : value, Language.ToString(), Label, ReadOnly, Invalid, Selection?.From, Selection?.To, Keys.IsMac, Phrases, _self, Folded, new CodeEditorAssists { Documents = Describe is not null, Marks = Marks is not null, Completes = Complete is not null, Finds = OnFind.HasDelegate, Compares = OnCompare.HasDelegate, Replaces = OnReplace.HasDelegate, Formats = OnFormat.HasDelegate, EndsInView = OnEndInView.HasDelegate }, Minimap, Foldable, _loading };
		if (_loading)
		{
			_mountCalled = OffTheWindowAsync("mount", () => CallAsync("mount", made));
			await _mountCalled;
			await OffTheWindowAsync("parts", () => SendAsync(value, first));
			// The window is told the last part has come, and only then does loading end.
			await CallAsync("loaded", _host);
			_loading = false;
		}
		else await CallAsync("mount", made);
		// Lets waiting appends go ahead.
		_whole.TrySetResult();
		// Problems, hints and marks are drawn here because their calls return early while loading.
		await DrawProblemsAsync();
		await DrawHintsAsync();
		DrawMarks(value, _shownTold, false);
		if (_focusWhenMade && !_disposed)
		{
			_focusWhenMade = false;
			await CallAsync("focus", _host);
		}
		await FlashAsync();
		// Re-renders so aria-busy is dropped.
		if (!_disposed)
		{
			_made = true;
			StateHasChanged();
		}
	}
	/// <summary> Lets a render come first so the lines get flashed, then waits for the flash. </summary>
	private async Task RenderToFlashAsync(Task flashed)
	{
		// Yields first so the caller has the task before the render runs; FlashAsync then runs
		// from OnAfterRenderAsync.
		await Task.Yield();
		if (_toFlash.Count > 0 && !_disposed) StateHasChanged();
		await flashed;
	}
	private async Task FlashAsync()
	{
		if (_module is null || _loading || _toFlash.Count == 0) return;
		var lines = _toFlash.ToArray();
		// Lines and their waiter are taken and cleared before the call, so lines asked for during
		// it wait for the next flash.
		var flashed = _flashed;
		_toFlash.Clear();
		_flashed = null;
		// Waiters complete even if the call fails.
		try { await CallAsync("flashLines", _host, lines, (int)FlashDuration.TotalMilliseconds); }
		finally { flashed?.TrySetResult(); }
	}
	private ValueTask<SearchMatches> StepAsync(string step) => MatchesAsync(step, _host);
	private async ValueTask<SearchMatches> MatchesAsync(string identifier, params object?[] arguments)
	{
		// With no module, or no reading from the window, the answer is SearchMatches.None.
		if (_module is null) return SearchMatches.None;
		return await ModuleReadings.ReadAsync(_module, identifier, ModuleJsonContext.Default.SearchMatches, arguments)
			?? SearchMatches.None;
	}
	/// <summary> Calls the window, unless it is gone. </summary>
	private Task CallAsync(string identifier, params object?[] arguments) =>
		_module is { } module ? module.InvokeVoidAsync(identifier, arguments).AsTask() : Task.CompletedTask;
	/// <summary> Sends the changes of a write, which the window applies only if it still holds the text they were worked out against; answers whether it did not, so the whole text is to be sent. </summary>
	private async Task<bool> WriteChangesAsync(Written written) =>
		_module is { } module && await module.InvokeAsync<bool>("write", _host, written.Changes, written.Told);
	/// <summary> Starts working out the problems when they have changed. </summary>
	private void WorkOutProblems()
	{
		// Only a new list reference is worked out again.
		if (ReferenceEquals(_workedFor, Problems)) return;
		var problems = Problems;
		_workedFor = problems;
		// Without problems the widget hides until counts come in; an empty list is still worked
		// out and drawn.
		if (problems is null) _counted = false;
		_problemsWorked!.NowAsync(cancellation => Work.RunAsync("problems", _ => DrawnProblems.Of(problems ?? [], MostDrawnAtOnce), cancellation));
	}
	private async Task TakeWorkedProblemsAsync(DrawnProblems worked)
	{
		_worked = worked;
		// Re-renders only for the first counts or when the error or warning count changes.
		if (!_disposed && (!_counted || worked.Errors != _errors || worked.Warnings != _warnings))
		{
			_counted = true;
			_errors = worked.Errors;
			_warnings = worked.Warnings;
			StateHasChanged();
		}
		await DrawProblemsAsync();
	}
	/// <summary> Draws the problems that are ready if they have not been drawn yet. </summary>
	private Task DrawProblemsAsync()
	{
		// Nothing is sent until the window is loaded, a result is ready, and it differs from the
		// one drawn.
		if (_module is null || _loading || _worked is not { } worked || ReferenceEquals(_drawn, worked)) return Task.CompletedTask;
		_drawn = worked;
		// A sending still waiting stops if a newer result is drawn first.
		_problemsSent = SendDrawnAsync(_problemsSent, "problems", worked.Problems, () => ReferenceEquals(_drawn, worked));
		return _problemsSent;
	}
	/// <summary> Starts working out the hints when they have changed. </summary>
	private Task DrawHintsAsync()
	{
		// Only a new hints reference is worked out again; the separator is read on the render
		// thread.
		if (_module is null || _loading || ReferenceEquals(_hinted, Hints)) return Task.CompletedTask;
		var hints = Hints;
		_hinted = hints;
		var separator = Text["CodeEditor_HintSeparator"];
		return _hintsWorked!.NowAsync(cancellation => Work.RunAsync("hints", _ => CodeEditorHint.Of(hints ?? [], separator, MostDrawnAtOnce), cancellation));
	}
	/// <summary> Sends the worked hints once the hints sent before have gone over. </summary>
	private Task TakeWorkedHintsAsync(CodeEditorHint[] hints)
	{
		// The hints current when this result arrives; later ones make this sending stop.
		var drawn = _hinted;
		_hintsSent = SendDrawnAsync(_hintsSent, "hints", hints, () => ReferenceEquals(_hinted, drawn));
		return _hintsSent;
	}
	/// <summary>
	///   Sends the items after what was sent before, in batches when there are many, and stops
	///   as soon as they are no longer current.
	/// </summary>
	private async Task SendDrawnAsync<T>(Task before, string identifier, T[] items, Func<bool> current)
	{
		// Waits for the earlier sending to settle, ignoring its failure, so sendings never
		// overlap. For example, 1200 items go as 0 to 512, 512 to 1024 and 1024 to 1200, each with
		// its start index and the total 1200.
		await AfterTakingAsync(before);
		if (!current()) return;
		if (items.Length <= MostDrawnAtOnce)
		{
			await CallAsync(identifier, _host, items);
			return;
		}
		await OffTheWindowAsync("batches", async () =>
		{
			for (var from = 0; from < items.Length && !_disposed && current(); from += MostDrawnAtOnce)
				await CallAsync(identifier, _host, items[from..Math.Min(items.Length, from + MostDrawnAtOnce)], from, items.Length);
		});
	}
	/// <summary> Runs some work on the thread pool. </summary>
	private Task OffTheWindowAsync(string name, Func<Task> work) =>
		Work.RunAsync(name, _ => work(), CancellationToken.None).Unwrap();
	/// <summary> Runs some work on the thread pool and answers what the work answered. </summary>
	private Task<T> OffTheWindowAsync<T>(string name, Func<Task<T>> work) =>
		Work.RunAsync(name, _ => work(), CancellationToken.None).Unwrap();
	/// <summary> Finds the marks for the text and draws them when they are found. </summary>
	private void DrawMarks(string text, int told, bool spaced)
	{
		if (_module is null || _loading || _disposed) return;
		var marks = Marks;
		// Same marks over the same text, by reference or ordinal value, need no new search.
		if (marks is null || ReferenceEquals(marks, _markedBy) && (ReferenceEquals(_markedText, text) || string.Equals(_markedText, text, StringComparison.Ordinal))) return;
		_markedBy = marks;
		_markedText = text;
		// Captures the marks, text and told number of this ask; marks are found on a pool thread.
		async Task<FoundMarks> FindMarksAsync(CancellationToken cancellation) => new()
		{
			Marks = marks,
			Text = text,
			Told = told,
			Pieces = await Task.Run(() => PiecesAsync(marks, text, cancellation), cancellation)
		};
		var work = (Func<CancellationToken, Task<FoundMarks>>)FindMarksAsync;
		// A spaced ask waits MarkedAfter; any other runs now.
		if (spaced) _marksFound!.Ask(work);
		else _marksFound!.NowAsync(work);
	}
	private static async Task<object[]> PiecesAsync(TextMarks marks, string text, CancellationToken cancellation)
	{
		var found = await marks.InAsync(text, cancellation);
		var pieces = new object[found.Count];
		for (var index = 0; index < found.Count; index++)
			pieces[index] = new object[] { found[index].Start, found[index].Length, found[index].Tone.ToString() };
		return pieces;
	}
	private Task DrawFoundMarksAsync(FoundMarks found)
	{
		// A result for marks or text that have since changed is dropped.
		return ReferenceEquals(found.Marks, _markedBy) && ReferenceEquals(found.Text, _markedText)
			? CallAsync("textMarks", _host, found.Pieces, found.Told) : Task.CompletedTask;
	}
	/// <inheritdoc/>
	public async ValueTask DisposeAsync()
	{
		// Set first so work still in flight stops at its next check.
		_disposed = true;
		_writes?.Dispose();
		_problemsWorked?.Dispose();
		_hintsWorked?.Dispose();
		_marksFound?.Dispose();
		if (_module is not null)
		{
			// The mount call must settle before the module is let go.
			await AfterTakingAsync(_mountCalled);
			await ScriptModules.LetGoAsync(_module, "dispose", _host);
			_module = null;
		}
		_self?.Dispose();
		_self = null;
		// Releases appends waiting for the whole text; they then return because the editor is
		// disposed.
		_whole.TrySetResult();
		_toFlash.Clear();
		// Releases flash waiters whose lines will never be flashed.
		_flashed?.TrySetResult();
		_flashed = null;
	}
}
