using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// An indicator that something is in progress. It is a status region that names itself with localised text, which is visually hidden and read
/// by assistive technology.
/// </summary>
public sealed class Loader : ComponentBase
{
    /// <summary>Whether the indicator is shown in its large size (<c>loader@34x34</c>) rather than in its small one.</summary>
    [Parameter]
    public bool Large { get; set; }

    [Inject]
    private IStringLocalizer<Loader> Text { get; set; } = default!;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // In the small size the class string ends in a space, which leaves the class list
        // unchanged.
        builder.AddAttribute(1, "class", "loader " + (Large ? "loader-large" : null));
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "loader-glyph");
        builder.OpenComponent<Icon>(5);
        // The large size uses its own icon name rather than scaling the small one.
        builder.AddComponentParameter(6, "Name", Large ? "loader@34x34" : "loader");
        builder.AddComponentParameter(7, "Size", IconSize.Fill);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "visually-hidden");
        // The visible glyph carries no text, so this hidden text is what the status region
        // announces.
        builder.AddContent(10, Text["Loader_Text"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
