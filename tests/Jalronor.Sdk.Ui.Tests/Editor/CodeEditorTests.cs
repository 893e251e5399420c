/*
 * Tests CodeEditor against bUnit's JS interop for its script module: what is mounted into the
 * window, how changes typed there come back as Value, how a new Value is written as a difference
 * against the told count the editor and window share, and the calls for problems, hints, marks,
 * search, shortcuts, appends, flashing, focus, changed parameters and disposal. Each test renders
 * through Editor and reads module calls through Arguments. Much of the editor's work runs off the
 * renderer, so assertions are retried through Eventually.
 */
using System.Text.Json;
using Bunit.JSInterop;
using Jalronor.Sdk.Ui.Components.Editor;
using Jalronor.Sdk.Ui.Components.Forms;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Tests.Editor;

public class CodeEditorTests : KitTest
{
    /// <summary>
    /// Shared with the pane and comparison tests, which drive the same module.
    /// </summary>
    internal const string Module = "./_content/Jalronor.Sdk.Ui/Components/Editor/CodeEditor.js";

    private readonly BunitJSModuleInterop _module;

    /// <summary>
    /// The module is set up before any editor renders, so mount and every later call are recorded.
    /// </summary>
    public CodeEditorTests() => _module = JSInterop.SetupModule(Module);

    /// <summary>
    /// Each editor gets its Value and a Label; more may add further parameters after them.
    /// </summary>
    private IRenderedComponent<CodeEditor> Editor(string value, Action<ComponentParameterCollectionBuilder<CodeEditor>>? more = null) =>
        Render<CodeEditor>(parameters =>
        {
            parameters.Add(editor => editor.Value, value).Add(editor => editor.Label, "Code");
            more?.Invoke(parameters);
        });

    /// <summary>Waits for what the editor does off the renderer, on the thread pool, which renders nothing to wait on.</summary>
    internal static async Task Eventually(Action assertion)
    {
        // Tries runs from 0 to 200: the first 200 failures are swallowed with a 25 ms pause and
        // the 201st is thrown, so an assertion has about five seconds to come true.
        for (var tries = 0; ; tries++)
        {
            try { assertion(); return; }
            catch when (tries < 200) { await Task.Delay(25); }
        }
    }

    /// <summary>
    /// Each change is a start offset, an end offset and the replacement text, serialized into the
    /// JsonElement that Changed takes.
    /// </summary>
    private static JsonElement Changes(params object[][] changes) => JsonSerializer.SerializeToElement(changes);

    /// <summary>
    /// A negative index counts from the end, so the default -1 reads the latest call.
    /// </summary>
    private IReadOnlyList<object?> Arguments(string identifier, int index = -1)
    {
        var calls = _module.Invocations[identifier];
        return calls[index < 0 ? calls.Count + index : index].Arguments;
    }

    [Fact]
    public async Task TheWindowIsMadeWithTheTextAndWhatTheReaderTypesComesBackAsTheValue()
    {
        string? typed = null;
        var cut = Editor("{\r\n}", parameters => parameters
            .Add(editor => editor.Language, CodeLanguage.Json)
            .Add(editor => editor.ValueChanged, text => typed = text)
            .Add(editor => editor.Selection, new CodeSelection { From = 1, To = 2 }));
        // The editor mounts off the renderer, so the test waits for the mount call.
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // After the first argument come the text, language, label, two false options and the
        // selection's from and to, 1 and 2.
        var mounted = Arguments("mount");
        // The CRLF the host gave is held as one break, which is what the window counts.
        Assert.Equal(["{\n}", "Json", "Code", false, false, 1, 2], mounted.Take(8).Skip(1));
        Assert.False(cut.Find(".code-editor").HasAttribute("aria-busy"));

        // The change inserts at offset 1 of the held text, between the brace and the break,
        // against told count 0.
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([1, 1, "\"a\": 1"]), 0));
        await Eventually(() => Assert.Equal("{\"a\": 1\n}", typed));
    }

    [Fact]
    public async Task ChangesThatDoNotFitTheHeldTextAreDropped()
    {
        var typed = new List<string>();
        var cut = Editor("abc", parameters => parameters.Add(editor => editor.ValueChanged, text => typed.Add(text)));
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // Past the end, overlapping, and against a told count the editor does not hold.
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([2, 9, "x"]), 0));
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([1, 2, "x"], [1, 3, "y"]), 0));
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([0, 0, "z"]), 5));
        // Only this change, made against the count the editor holds, is applied, which shows the
        // dropped changes did not move that count off 0.
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([0, 0, ">"]), 0));

        // ValueChanged is raised once, for the one change that was applied.
        await Eventually(() => Assert.Equal([">abc"], typed));
    }

    [Fact]
    public async Task ANewValueIsWrittenAsTheDifferenceAgainstTheToldCount()
    {
        var cut = Editor("one two three");
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // Offsets 4 to 7 hold two, so the write replaces only that stretch with 2, sent with told
        // count 0, and no rewrite follows.
        cut.Render(parameters => parameters.Add(editor => editor.Value, "one 2 three"));

        await Eventually(() => Assert.Single(_module.Invocations["write"]));
        var written = Arguments("write");
        Assert.Equal("[[4,7,\"2\"]]", JsonSerializer.Serialize(written[1]));
        Assert.Equal(0, written[2]);
        Assert.Empty(_module.Invocations["rewrite"]);
    }

    [Fact]
    public async Task AWriteTheWindowCannotApplyIsFollowedByTheWholeText()
    {
        // Write is made to return true, which this test expects the editor to take as a write the
        // window could not apply.
        _module.Setup<bool>("write", _ => true).SetResult(true);
        var cut = Editor("one");
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        cut.Render(parameters => parameters.Add(editor => editor.Value, "two"));

        // After the rewrite, the whole new text goes to the window in a receive call.
        await Eventually(() => Assert.Single(_module.Invocations["rewrite"]));
        Assert.Equal("two", Arguments("receive")[1]);
    }

    [Fact]
    public async Task AValueThatEchoesWhatTheReaderTypedIsNotWrittenBack()
    {
        var cut = Editor("abc");
        // ValueChanged renders the typed text straight back as Value, as a two-way binding would.
        cut.Render(parameters => parameters.Add(editor => editor.ValueChanged, text =>
            cut.Render(echo => echo.Add(editor => editor.Value, text))));
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // D inserted at offset 3, the end of abc, gives abcd; that equals what the editor holds,
        // so no write is sent.
        cut.InvokeAsync(() => cut.Instance.Changed(Changes([3, 3, "d"]), 0));

        await Eventually(() => Assert.Equal("abcd", cut.Instance.Value));
        Assert.Empty(_module.Invocations["write"]);
    }

    /// <summary>
    /// Neither of Value and Content set, or both, makes rendering throw.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("both", "both")]
    public void ItTakesItsTextFromExactlyOneOfValueAndContent(string? value, string? content) =>
        Assert.Throws<InvalidOperationException>(() => Render<CodeEditor>(parameters => parameters
            .Add(editor => editor.Value, value)
            .Add(editor => editor.Content, content is null ? null : new EditorText { Text = content })
            .Add(editor => editor.Label, "Code")));

    [Fact]
    public async Task ALongTextIsMountedWithItsFirstPartAndTheRestFollowsInParts()
    {
        // 65,535 a characters put the emoji's high surrogate at index 65,535, the last place of a
        // 65,536-character part.
        var text = new string('a', 65536 - 1) + "😀" + new string('b', 10);
        var cut = Editor(text);

        await Eventually(() => Assert.Single(_module.Invocations["loaded"]));
        var first = (string)Arguments("mount")[1]!;
        // The part ends before the high surrogate rather than between the two halves of the pair.
        Assert.Equal(65536 - 1, first.Length);
        Assert.Equal(true, Arguments("mount")[^1]);
        // The last mount argument is true here, and the receive calls carry the rest, which joined
        // after the first part give back the text exactly.
        Assert.Equal(text, first + string.Concat(_module.Invocations["receive"].Select(call => (string)call.Arguments[1]!)));
    }

    [Fact]
    public async Task ProblemsAreCountedAndDrawnWithTheirSeverityAsTheWindowNamesIt()
    {
        // Severities go to the window in lower case, while the count widget has only errors and
        // warnings, so the Info problem is sent but not counted.
        var cut = Editor("a\nb", parameters => parameters.Add(editor => editor.Problems,
        [
            new CodeProblem { Severity = CodeProblemSeverity.Error, Message = "Bad", Line = 1, Column = 1, EndLine = 1, EndColumn = 2 },
            new CodeProblem { Severity = CodeProblemSeverity.Warning, Message = "Odd", Line = 2, Column = 1, EndLine = 2, EndColumn = 2 },
            new CodeProblem { Severity = CodeProblemSeverity.Info, Message = "Note", Line = 2, Column = 1, EndLine = 2, EndColumn = 2 }
        ]));

        await Eventually(() => Assert.Single(_module.Invocations["problems"]));
        var drawn = JsonSerializer.Serialize(Arguments("problems")[1], JsonSerializerOptions.Web);
        Assert.StartsWith("""[{"line":1,"column":1,"endLine":1,"endColumn":2,"severity":"error","message":"Bad"}""", drawn);
        Assert.Contains("\"severity\":\"info\"", drawn);
        await Eventually(() => Assert.Equal(["Errors: 1", "Warnings: 1"],
            cut.FindAll(".inspection-widget-count").Select(count => count.GetAttribute("title"))));

        // The second inspection button steps the window to the next problem.
        await cut.FindAll(".code-editor-inspections button")[1].ClickAsync(new());
        Assert.Single(_module.Invocations["nextProblem"]);
    }

    [Fact]
    public async Task ManyProblemsGoInBatchesWithTheirOffsetAndTotal()
    {
        // 515 problems whose lines run from 515 down to 1.
        var problems = Enumerable.Range(1, 512 + 3).Select(line => new CodeProblem
        {
            Severity = CodeProblemSeverity.Warning, Message = "Odd", Line = 512 + 4 - line, Column = 1, EndLine = 1, EndColumn = 1
        }).ToList();
        var cut = Editor("a", parameters => parameters.Add(editor => editor.Problems, problems));

        // At 512 to a batch they take two calls, each carrying after the payload its offset into
        // the whole and the total: 0 and 515, then 512 and 515.
        await Eventually(() => Assert.Equal(2, _module.Invocations["problems"].Count));
        Assert.Equal([0, 512 + 3], Arguments("problems", 0).Skip(2));
        Assert.Equal([512, 512 + 3], Arguments("problems", 1).Skip(2));
        // Over one batch they are sorted by line, so each batch holds its own stretch of the text.
        Assert.Contains("\"line\":1,", JsonSerializer.Serialize(Arguments("problems", 0)[1], JsonSerializerOptions.Web)[..20]);
    }

    [Fact]
    public async Task HintsOnOneLineAreJoinedWithTheSeparator()
    {
        var cut = Editor("a\nb", parameters => parameters.Add(editor => editor.Hints,
            [new CodeHint { Line = 2, Text = "first" }, new CodeHint { Line = 1, Text = "alone" }, new CodeHint { Line = 2, Text = "second" }]));

        await Eventually(() => Assert.Single(_module.Invocations["hints"]));
        Assert.Equal("""[{"line":2,"text":"first \u00B7 second"},{"line":1,"text":"alone"}]""",
            JsonSerializer.Serialize(Arguments("hints")[1], JsonSerializerOptions.Web));
    }

    [Fact]
    public async Task HoverAndCompletionAreAskedAtThePlaceInTheLatestText()
    {
        CodeLocation? described = null;
        // Describe records the place it is asked about and echoes its text as the header, and
        // Complete answers one column to the left of where it is asked.
        var cut = Editor("ab", parameters => parameters
            .Add(editor => editor.Describe, at => Task.FromResult<CodeDocumentation?>(new CodeDocumentation { Header = (described = at).Text }))
            .Add(editor => editor.Complete, at => Task.FromResult<CodeCompletion?>(new CodeCompletion { Line = at.Line, Column = at.Column - 1, Options = [] })));
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));
        // The thirteenth mount argument tells the window which features the host wired; describing
        // and completing are on because Describe and Complete were given.
        Assert.Equal("""{"documents":true,"completes":true,"finds":false,"compares":false,"replaces":false,"formats":false,"marks":false,"endsInView":false}""",
            JsonSerializer.Serialize(Arguments("mount")[12], JsonSerializerOptions.Web));

        // With c typed at offset 2 the text is abc, which Describe then sees, and the place 1, 3
        // reaches it unchanged.
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([2, 2, "c"]), 0));
        var documentation = await cut.InvokeAsync(() => cut.Instance.DescribeAtAsync(1, 3));
        var completion = await cut.InvokeAsync(() => cut.Instance.CompleteAtAsync(1, 4));

        Assert.Equal("abc", documentation!.Header);
        Assert.Equal((1, 3), (described!.Line, described.Column));
        // The completion's column is the 4 - 1 that Complete set.
        Assert.Equal(3, completion!.Column);
    }

    [Fact]
    public async Task AMarkIsFoundDescribedAndActedOn()
    {
        var acted = 0;
        // Find marks the two characters from the dollar sign as Unknown, and Describe titles the
        // mark with its text and tone and gives one monospace line and a Define action.
        var marks = new TextMarks
        {
            Find = (text, _) => Task.FromResult<IReadOnlyList<TextMark>>([new TextMark { Start = text.IndexOf('$'), Length = 2, Tone = TextMarkTone.Unknown }]),
            Describe = (mark, text, _) => Task.FromResult(new TextMarkDescription
            {
                Title = text.Substring(mark.Start, mark.Length) + " " + mark.Tone,
                Lines = [new TextMarkLine { Text = "unset", Monospace = true }],
                Action = new TextMarkAction { Label = "Define", OnClick = EventCallback.Factory.Create(this, () => acted++) }
            })
        };
        var cut = Editor("a $x b", parameters => parameters.Add(editor => editor.Marks, marks));

        await Eventually(() => Assert.Single(_module.Invocations["textMarks"]));
        // Marks go to the window as start, length and tone name, with the told count after them.
        Assert.Equal("[[2,2,\"Unknown\"]]", JsonSerializer.Serialize(Arguments("textMarks")[1]));
        Assert.Equal(0, Arguments("textMarks")[2]);

        // The window asks by start, length and tone; the answer carries the action's label, and
        // Act runs the action's OnClick.
        var hint = await cut.InvokeAsync(() => cut.Instance.DescribeMarkAsync(2, 2, "Unknown"));
        await cut.InvokeAsync(cut.Instance.Act);

        Assert.Equal(("$x Unknown", "Define", true), (hint!.Title, hint.Action, hint.Lines[0].Monospace));
        Assert.Equal(1, acted);
    }

    [Fact]
    public async Task TheHostDrivesTheSearchAndHearsWhatTheWindowFinds()
    {
        // Find is made to report three matches with one excluded, the current one among them, and
        // replaceAll to report 2.
        _module.Setup<JsonElement?>("find", _ => true).SetResult(JsonSerializer.SerializeToElement(new { total = 3, current = 1, invalid = false, excluded = 1, currentExcluded = true }));
        _module.Setup<int>("replaceAll", _ => true).SetResult(2);
        SearchMatches? heard = null;
        var cut = Editor("a a a", parameters => parameters.Add(editor => editor.OnFound, found => heard = found));
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        var found = await cut.InvokeAsync(() => cut.Instance.FindAsync(new SearchQuery { Text = "a", MatchCase = true }).AsTask());
        var replaced = await cut.InvokeAsync(() => cut.Instance.ReplaceAllAsync("b", true).AsTask());
        var next = await cut.InvokeAsync(() => cut.Instance.FindNextAsync().AsTask());
        // Found is the window reporting matches on its own, and it reaches OnFound.
        await cut.InvokeAsync(() => cut.Instance.Found(new SearchMatches { Total = 1, Current = 1, Invalid = false }));

        Assert.Equal(new SearchMatches { Total = 3, Current = 1, Invalid = false, Excluded = 1, CurrentExcluded = true }, found);
        // Find gets the text, the match-case flag and a third flag, false here.
        Assert.Equal(["a", true, false], Arguments("find").Skip(1));
        Assert.Equal(2, replaced);
        Assert.Equal(["b", true], Arguments("replaceAll").Skip(1));
        // Next has no result set, and the editor answers SearchMatches.None.
        Assert.Same(SearchMatches.None, next);
        Assert.Equal(1, heard!.Total);
    }

    [Fact]
    public async Task TheShortcutsRaiseTheirCallbacks()
    {
        var heard = new List<string>();
        var cut = Editor("a", parameters => parameters
            .Add(editor => editor.OnSubmit, () => heard.Add("submit"))
            .Add(editor => editor.OnSave, () => heard.Add("save"))
            .Add(editor => editor.OnFormat, () => heard.Add("format"))
            .Add(editor => editor.OnCompare, () => heard.Add("compare"))
            .Add(editor => editor.OnFind, selected => heard.Add("find " + selected))
            .Add(editor => editor.OnReplace, selected => heard.Add("replace " + selected))
            .Add(editor => editor.OnEndInView, () => heard.Add("end")));

        // Each method is one the window calls for a shortcut; Find and Replace pass the selected
        // text on.
        await cut.InvokeAsync(cut.Instance.Submit);
        await cut.InvokeAsync(cut.Instance.Save);
        await cut.InvokeAsync(cut.Instance.Format);
        await cut.InvokeAsync(cut.Instance.Compare);
        await cut.InvokeAsync(() => cut.Instance.Find("x"));
        await cut.InvokeAsync(() => cut.Instance.Replace("y"));
        await cut.InvokeAsync(cut.Instance.EndInView);

        Assert.Equal(["submit", "save", "format", "compare", "find x", "replace y", "end"], heard);
    }

    [Fact]
    public async Task AppendsGoToTheWindowInOrderWithTheirToldCountAndCrlfHeldAsOneBreak()
    {
        var typed = new List<string>();
        var cut = Editor("log", parameters => parameters.Add(editor => editor.ValueChanged, text => typed.Add(text)));

        // Both appends start before either is awaited, and they reach the window in that order
        // with told counts 0 and 1.
        var first = cut.Instance.AppendAsync("\r\none", CancellationToken.None);
        var second = cut.Instance.AppendAsync("\r\ntwo", CancellationToken.None);
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal([["\none", 0], ["\ntwo", 1]], _module.Invocations["append"].Select(call => call.Arguments.Skip(1).ToArray()));
        // What the reader types after the appends is taken against the text with them.
        await cut.InvokeAsync(() => cut.Instance.Changed(Changes([11, 11, "!"]), 2));
        // Log, break, one, break, two is 11 characters, so offset 11 is its end, and told count 2
        // covers the two appends.
        await Eventually(() => Assert.Equal(["log\none\ntwo!"], typed));
    }

    [Fact]
    public async Task FlashingCompletesOnceTheWindowHasFlashedTheLines()
    {
        // FlashLines stays unanswered until SetVoidResult, so the test can see that
        // FlashLinesAsync waits for the window.
        var flash = _module.SetupVoid("flashLines", _ => true);
        var cut = Render<CodeEditor>(parameters => parameters.Add(editor => editor.Value, "a\nb").Add(editor => editor.Label, "Code"));
        Task flashed = null!;
        await cut.InvokeAsync(() => { flashed = cut.Instance.FlashLinesAsync([2, 1]); });

        await Eventually(() => Assert.Single(_module.Invocations["flashLines"]));
        // The lines go in the order given, followed by 2000.
        Assert.Equal([new[] { 2, 1 }, 2000], Arguments("flashLines").Skip(1));
        // A short pause shows the task still waiting while the call is unanswered.
        await Task.Delay(50);
        Assert.False(flashed.IsCompleted);
        flash.SetVoidResult();
        await flashed.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task FocusGoesToTheWindow()
    {
        var cut = Editor("a");
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        await cut.InvokeAsync(() => cut.Instance.FocusAsync().AsTask());

        Assert.Single(_module.Invocations["focus"]);
    }

    [Fact]
    public async Task ChangedAspectsAreSentOneByOne()
    {
        var cut = Editor("a");
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // Each changed parameter is sent by its own call, and Invalid also adds a class to the
        // editor's element.
        cut.Render(parameters => parameters
            .Add(editor => editor.Language, CodeLanguage.Json).Add(editor => editor.ReadOnly, true).Add(editor => editor.Invalid, true)
            .Add(editor => editor.Label, "Other").Add(editor => editor.Minimap, true).Add(editor => editor.Foldable, false));

        // Language goes by speak, ReadOnly by edit, Invalid by mark, Label by name, Minimap by map
        // and Foldable by foldable.
        Assert.Equal(["Json", true, true, "Other", true, false],
            new[] { "speak", "edit", "mark", "name", "map", "foldable" }.Select(call => Arguments(call)[1]));
        Assert.Contains("code-editor-invalid", cut.Find(".code-editor").ClassName);
    }

    [Fact]
    public async Task TheWindowIsLetGoOnDisposal()
    {
        var cut = Editor("a");
        await Eventually(() => Assert.Single(_module.Invocations["mount"]));

        // Disposing the editor sends dispose to the window once.
        await cut.Instance.DisposeAsync();

        Assert.Single(_module.Invocations["dispose"]);
    }
}
