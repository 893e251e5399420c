using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>One node's hidden option: a div with <c>role="option"</c> whose text says what the node is, and which a click chooses.</summary>
internal sealed class GraphViewOption : ComponentBase, IHandleEvent
{
    /// <summary>The parameters the markup was last rendered from.</summary>
    private GraphDrawnNode? _drawnNode;
    /// <summary>
    /// Together with _drawnNode and _drawnSelected, this holds what ShouldRender compares with to
    /// skip renders.
    /// </summary>
    private string? _drawnId;
    private bool _drawnSelected;

    /// <summary>The option's element id.</summary>
    [EditorRequired, Parameter] public required string Id { get; set; }

    /// <summary>The node the option stands for.</summary>
    [EditorRequired, Parameter] public required GraphDrawnNode Node { get; set; }

    /// <summary>Whether the node is the chosen one.</summary>
    [Parameter] public bool Selected { get; set; }

    /// <summary>Called with the node's id when the option is clicked.</summary>
    [EditorRequired, Parameter] public required Func<string, Task> Choose { get; set; }

    /// <summary>Renders again only when the node, by reference, its id or its selection changed.</summary>
    protected override bool ShouldRender() => !ReferenceEquals(_drawnNode, Node) || _drawnSelected != Selected || !string.Equals(_drawnId, Id, StringComparison.Ordinal);

    /// <summary>Runs the handler without rendering again afterwards; only new parameters render this.</summary>
    Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem item, object? arg) => item.InvokeAsync(arg);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Recorded while rendering, so ShouldRender compares with what is actually in the markup.
        _drawnNode = Node;
        _drawnId = Id;
        _drawnSelected = Selected;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", "graph-view-option visually-hidden");
        builder.AddAttribute(3, "role", "option");
        builder.AddAttribute(4, "data-graph-node", Node.Id);
        builder.AddAttribute(5, "aria-selected", Selected ? "true" : "false");
        // Node.Id is read when the click happens, but because the parent keys options by id, that
        // value does not change for this instance.
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(Node.Id)));
        builder.AddContent(7, TextOf(Node));
        builder.CloseElement();
    }

    private static string TextOf(GraphDrawnNode node)
    {
        var text = node.Label;
        if (!string.IsNullOrEmpty(node.Caption))
        {
            // Empty parts are skipped, so no stray separator appears: label "Encoder" and caption
            // "H.264" read "Encoder, H.264", and a caption on its own reads just "H.264".
            text = string.IsNullOrEmpty(text) ? node.Caption : text + ", " + node.Caption;
        }
        if (node.Badge is int count)
        {
            // The current culture is used because this text is read aloud to the user, so 1200 may
            // come out as "1,200" or "1 200".
            var badge = count.ToString(CultureInfo.CurrentCulture);
            text = string.IsNullOrEmpty(text) ? badge : text + ", " + badge;
        }
        return text;
    }
}
