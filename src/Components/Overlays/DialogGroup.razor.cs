using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Overlays;

public sealed partial class DialogGroup : ComponentBase
{
    /// <summary>
    /// A fresh Guid per instance keeps the title and content ids unique on a page, so
    /// aria-labelledby and aria-controls never point at another group's elements.
    /// </summary>
    private readonly string _id = $"dialog-group-{Guid.NewGuid():N}";

    private string TitleId => _id + "-title";

    private string ContentId => _id + "-content";

    /// <summary>
    /// The group's title.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>
    /// The group's fields, usually one <see cref="Forms.LabelledInput"/> each.
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    /// <summary>
    /// Whether the group can be closed, keeping just its title.
    /// </summary>
    [Parameter]
    public bool Expandable { get; set; }

    /// <summary>
    /// Whether an <see cref="Expandable"/> group is open.
    /// </summary>
    [Parameter]
    public bool Expanded { get; set; }

    /// <summary>
    /// Fires when an <see cref="Expandable"/> group is opened or closed.
    /// </summary>
    [Parameter]
    public EventCallback<bool> ExpandedChanged { get; set; }

    /// <summary>
    /// Only its presence matters here: when a FieldGroup cascades in, the grouped classes are
    /// added.
    /// </summary>
    [CascadingParameter]
    private Forms.FieldGroup Fields { get; set; }

    /// <summary>
    /// Only asks the host to flip Expanded. The group stays as it is until the host passes the new
    /// value back.
    /// </summary>
    private Task ToggleAsync() =>
        ExpandedChanged.InvokeAsync(!Expanded);
}
