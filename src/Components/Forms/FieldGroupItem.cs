using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Forms;

/// <summary>
/// Container component for FieldGroup items
/// </summary>
public sealed class FieldGroupItem : ComponentBase
{
    /// <summary>
    /// Content to render in this field group item
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Column assignment for this item
    /// </summary>
    [Parameter]
    public FieldGroupColumn Column { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay fixed literals so the renderer can diff frames between
        // renders; don't compute them.
        builder.OpenElement(0, "div");
        // When Column is anything but Labels, concatenating null leaves just "field-group-item "
        // with a trailing space, so only the default field styling applies.
        builder.AddAttribute(1, "class", "field-group-item " + (Column == FieldGroupColumn.Labels ? "field-group-item-labels" : null));
        builder.AddAttribute(2, "b-g7s55fkokt");
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
