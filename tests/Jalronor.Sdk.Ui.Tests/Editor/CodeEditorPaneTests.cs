/*
 * Renders CodeEditorPane and checks what it hands to the CodeEditor inside it: JSON problems and
 * value hints only when JsonAssists and ValueHints ask for them, a minimap only on a text longer
 * than forty lines, and a search bar that drives the module's find, next, replace-all and stop
 * calls. Some of this is worked out off the renderer, so the tests wait with Eventually and share
 * the module path from CodeEditorTests.
 */
using System.Text.Json;
using Jalronor.Sdk.Ui.Components.Editor;
using Jalronor.Sdk.Ui.Components.Forms;
using static Jalronor.Sdk.Ui.Tests.Editor.CodeEditorTests;

namespace Jalronor.Sdk.Ui.Tests.Editor;

public class CodeEditorPaneTests : KitTest
{
    private const string Json = """
        {
          "id": "0190b7b0-1d2e-7a3b-8c4d-5e6f70819203",
          "id": 2,
          "bad": [1,, 2]
        }
        """;

    /// <summary>
    /// Setting up the module before every test gives each pane's editor a script to mount into.
    /// </summary>
    public CodeEditorPaneTests() => JSInterop.SetupModule(Module);

    private IRenderedComponent<CodeEditorPane> Pane(string value, bool json, bool values) =>
        Render<CodeEditorPane>(parameters => parameters
            .Add(pane => pane.Value, value)
            .Add(pane => pane.Label, "Code")
            .Add(pane => pane.Language, CodeLanguage.Json)
            .Add(pane => pane.JsonAssists, json)
            .Add(pane => pane.ValueHints, values)
            .Add(pane => pane.Replaceable, true));

    [Fact]
    public async Task TheEditorGetsTheJsonInspectionsAndTheValueHints()
    {
        var cut = Pane(Json, json: true, values: true);
        var editor = cut.FindComponent<CodeEditor>();

        // The repeated key before the syntax error is still reported, so there are two problems.
        await Eventually(() => Assert.Equal(2, editor.Instance.Problems?.Count));
        Assert.Equal([(CodeProblemSeverity.Warning, 3), (CodeProblemSeverity.Error, 4)], editor.Instance.Problems!.Select(problem => (problem.Severity, problem.Line)));
        Assert.StartsWith("UUID v7: ", Assert.Single(editor.Instance.Hints!).Text);
        var described = await cut.InvokeAsync(() => editor.Instance.DescribeAtAsync(2, 12));
        Assert.Equal("UUID v7", described!.Header);
    }

    [Theory]
    [InlineData(true, false, 2, 0)]
    [InlineData(false, true, 0, 1)]
    public async Task EachAssistComesOnlyWhenItIsAskedFor(bool json, bool values, int problems, int hints)
    {
        var cut = Pane(Json, json, values);
        var editor = cut.FindComponent<CodeEditor>();

        await Eventually(() => Assert.Equal((problems, hints), (editor.Instance.Problems?.Count ?? 0, editor.Instance.Hints?.Count ?? 0)));
    }

    [Theory]
    [InlineData(40, false)]
    [InlineData(41, true)]
    public async Task TheMinimapIsShownOnlyPastFortyLines(int lines, bool shown)
    {
        // Forty lines gives no minimap and forty-one gives one, with Minimap asked for in both
        // cases.
        var cut = Render<CodeEditorPane>(parameters => parameters
            .Add(pane => pane.Value, string.Join('\n', Enumerable.Range(1, lines)))
            .Add(pane => pane.Label, "Code")
            .Add(pane => pane.Minimap, true));

        await Eventually(() => Assert.Equal(shown, cut.FindComponent<CodeEditor>().Instance.Minimap));
    }

    [Fact]
    public async Task TheSearchBarFindsStepsReplacesAndCloses()
    {
        // Find and next are given fixed results, so the count reads 1/4 and then 2/4, and
        // replaceAll reports 4.
        var module = JSInterop.SetupModule(Module);
        module.Setup<JsonElement?>("find", _ => true).SetResult(JsonSerializer.SerializeToElement(new { total = 4, current = 1, invalid = false }));
        module.Setup<JsonElement?>("next", _ => true).SetResult(JsonSerializer.SerializeToElement(new { total = 4, current = 2, invalid = false }));
        module.Setup<int>("replaceAll", _ => true).SetResult(4);
        module.Setup<string>("selectedPiece", _ => true).SetResult("id");
        var cut = Pane(Json, json: false, values: false);

        await cut.InvokeAsync(cut.Instance.OpenSearchAsync);
        Assert.Equal("1/4", cut.Find(".inline-search-count").TextContent);

        await cut.InvokeAsync(() => cut.FindComponent<InlineSearch>().Instance.OnNext.InvokeAsync());
        Assert.Equal("2/4", cut.Find(".inline-search-count").TextContent);

        // Awaited, as the pane's own timers may hold its dispatcher when a click arrives.
        await cut.Find(".inline-search-expand button").ClickAsync(new());
        // The first click opens the replace row, and the second of its action buttons replaces
        // all, whose count then shows with an undo.
        await cut.FindAll(".inline-search-replace-actions button")[1].ClickAsync(new());
        Assert.Equal("4 replaced", cut.Find(".inline-search-count").TextContent);
        Assert.NotEmpty(cut.FindAll(".inline-search-undo"));

        // Closing removes the bar and sends stopFinding and settle once each.
        await cut.FindComponent<InlineSearch>().Instance.CloseAsync();
        Assert.Empty(cut.FindAll(".inline-search"));
        Assert.Single(module.Invocations["stopFinding"]);
        Assert.Single(module.Invocations["settle"]);
    }
}
