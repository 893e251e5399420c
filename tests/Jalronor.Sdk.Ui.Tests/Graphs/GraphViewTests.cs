/*
 * Checks that GraphView sends its drawing to the graph script and passes on what the script
 * reports back. Each test sets up the script module, renders the component with a GraphDrawing,
 * and parses the JSON text sent as the fourth argument of the mount call. The first test calls the
 * component's script-facing methods directly and checks which of them reach the caller's handlers.
 * The second test feeds repeated nodes and edges and an edge to no node, then counts the warnings
 * these raise through a logger that keeps them.
 */
using System.Text.Json;
using Jalronor.Sdk.Ui.Components.Graphs;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Ui.Tests.Graphs;

public class GraphViewTests : KitTest
{
    /// <summary>
    /// Path of the script module the component imports. SetupModule must use the same string so
    /// that its handler answers the import and records the calls made on it.
    /// </summary>
    private const string Module = "./_content/Jalronor.Sdk.Ui/Components/Graphs/GraphView.js";

    [Fact]
    public async Task DrawsTheGraphAndPassesOnWhatTheScriptReports()
    {
        var module = JSInterop.SetupModule(Module);
        var chosen = new List<string>();
        var opened = new List<string>();
        var menus = new List<GraphMenuRequest>();
        var view = Render<GraphView>(parameters => parameters
            .Add(view => view.Drawing, GraphDrawing.Of(
                [new GraphNode { Id = "src", Label = "Source" }, new GraphNode { Id = "dec", Label = "Decoder", Caption = "H.264", Badge = 3 }],
                [new GraphEdge { Id = "e", From = "src", To = "dec" }], GraphDirection.TopToBottom))
            .Add(view => view.Label, "Flow")
            .Add(view => view.Selected, "src")
            .Add(view => view.SelectedChanged, id => chosen.Add(id))
            .Add(view => view.OnActivate, id => opened.Add(id))
            .Add(view => view.OnMenu, request => menus.Add(request)));

        // Mount's fourth argument is the graph as JSON text and its fifth is the selected id.
        // GraphDirection.TopToBottom goes out as "TB".
        var mount = module.VerifyInvoke("mount");
        Assert.Equal("TB", JsonDocument.Parse((string)mount.Arguments[3]!).RootElement.GetProperty("direction").GetString());
        Assert.Equal("src", mount.Arguments[4]);
        // Each hidden option's text is the node label, followed by its caption and badge joined
        // with ", " when they are set. A node with neither shows only its label.
        Assert.Equal(["Source", "Decoder, H.264, 3"], view.FindAll("[role=option]").Select(option => option.TextContent));
        // The visually hidden element without a role holds the keyboard instructions. Only their
        // opening words are checked.
        Assert.StartsWith("Arrow keys", view.Find(".visually-hidden:not([role])").TextContent);

        // These calls reach the component as the script would make them: a choice, an activation,
        // and a menu request at (10, 20).
        await view.InvokeAsync(() => view.Instance.ChoseAsync("dec"));
        await view.InvokeAsync(() => view.Instance.ActivatedAsync("dec"));
        await view.InvokeAsync(() => view.Instance.MenuRequestedAsync("dec", 10, 20));
        // "nowhere" matches no node, so these two calls are expected to reach no handler.
        await view.InvokeAsync(() => view.Instance.ChoseAsync("nowhere"));
        await view.InvokeAsync(() => view.Instance.ActivatedAsync("nowhere"));
        // A click on src's option chooses it from the markup side, without going through the
        // script.
        view.Find("[data-graph-node=src]").Click();
        await view.Instance.FitAsync();

        // The order shows both routes: "dec" comes from the script call and "src" from the click.
        // The "nowhere" calls add nothing.
        Assert.Equal(["dec", "src"], chosen);
        Assert.Equal(["dec"], opened);
        Assert.Equal(new GraphMenuRequest { Id = "dec", X = 10, Y = 20 }, Assert.Single(menus));
        // After the click, the frame's aria-activedescendant must equal the element id of src's
        // option.
        Assert.Equal(view.Find("[data-graph-node=src]").Id, view.Find(".graph-view-frame").GetAttribute("aria-activedescendant"));
        // The script is expected to receive choose, and FitAsync is expected to reach its fit
        // function.
        module.VerifyInvoke("choose");
        module.VerifyInvoke("fit");
    }

    [Fact]
    public void RepeatedNodesAndEdgesAndEdgesToNoNodeAreLeftOutAndLogged()
    {
        var module = JSInterop.SetupModule(Module);
        var log = new Warnings();
        // Three faults are fed: node "a" appears twice, edge "e1" first points to "missing", and
        // edge ids "e1" and "e2" each appear twice.
        Render<GraphView>(parameters => parameters
            .Add(view => view.Drawing, GraphDrawing.Of(
                [new GraphNode { Id = "a", Label = "First" }, new GraphNode { Id = "b", Label = "B", Tone = StatusTone.Error }, new GraphNode { Id = "a", Label = "Second" }],
                [
                    new GraphEdge { Id = "e1", From = "a", To = "missing" },
                    new GraphEdge { Id = "e1", From = "a", To = "b", Tone = StatusTone.None },
                    new GraphEdge { Id = "e2", From = "b", To = "a", Tone = StatusTone.Warning },
                    new GraphEdge { Id = "e2", From = "a", To = "b" }
                ], log: log))
            .Add(view => view.Label, "Flow"));

        // The first "a" is kept. The e1 edge to "missing" is dropped, so the later e1 from a to b
        // stands. The first e2 (b to a) is kept and the second e2 is dropped as a repeat.
        var graph = JsonDocument.Parse((string)module.VerifyInvoke("mount").Arguments[3]!).RootElement;
        // Tones are sent as CSS custom property names. A node with no tone gets --text-secondary
        // and Error gets --error-text. An edge with None gets --line and Warning gets
        // --warning-text.
        Assert.Equal(["a First --text-secondary", "b B --error-text"], graph.GetProperty("nodes").EnumerateArray()
            .Select(node => $"{node.GetProperty("id")} {node.GetProperty("label")} {node.GetProperty("tone")}"));
        Assert.Equal(["e1 b --line", "e2 a --warning-text"], graph.GetProperty("edges").EnumerateArray()
            .Select(edge => $"{edge.GetProperty("id")} {edge.GetProperty("to")} {edge.GetProperty("tone")}"));
        // No direction was passed to Of here, and the JSON carries "LR".
        Assert.Equal("LR", graph.GetProperty("direction").GetString());
        // Three warnings, one for each item left out: the second "a", the edge to "missing" and
        // the second "e2".
        Assert.Equal(3, log.Said.Count);
        Assert.Contains(log.Said, warning => warning.Contains("missing"));
    }

    /// <summary>
    /// Logger that keeps the formatted text of each Warning entry and drops every other level.
    /// IsEnabled returns true, so no entry is filtered out before Log runs.
    /// </summary>
    private sealed class Warnings : ILogger
    {
        public List<string> Said { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The formatter builds the message text from the state. This is the text the Contains
            // check searches for "missing".
            if (logLevel == LogLevel.Warning) Said.Add(formatter(state, exception));
        }
    }
}
