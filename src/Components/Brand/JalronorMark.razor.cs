/*
 * Renders the brand mark as a single square img element whose side is Size pixels, after checking
 * that the size lies from 1 to 64. A null Label hides the image from assistive technology.
 */
namespace Jalronor.Sdk.Ui.Components.Brand;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

public sealed class JalronorMark : ComponentBase
{
    private const int Smallest = 1;

    private const int Largest = 64;

    [Parameter, EditorRequired]
    public required int Size { get; set; }

    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Blazor calls this after parameters are set and before rendering, so an out-of-range Size
    /// throws here and no image is ever built at that size.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (this.Size is < Smallest or > JalronorMark.Largest)
        {
            throw new ArgumentOutOfRangeException(nameof(this.Size), this.Size, $"The mark of Jalronor is shown at a side from {Smallest} to {Largest} pixels.");
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "img");
        builder.AddAttribute(1, "class", "jalronor-mark");
        builder.AddAttribute(2, "src", "_content/Jalronor.Sdk.Ui/brand/jalronor.png");
        builder.AddAttribute(3, "width", this.Size);
        builder.AddAttribute(4, "height", this.Size);
        builder.AddAttribute(5, "alt", this.Label ?? string.Empty);
        // With no label, alt is empty and aria-hidden is "true". With a label, the null value
        // makes Blazor leave aria-hidden out entirely.
        builder.AddAttribute(6, "aria-hidden", this.Label is null ? "true" : null);
        builder.CloseElement();
    }
}
