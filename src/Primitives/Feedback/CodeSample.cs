using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// A sample of code, drawn as a code element whose look is set by its <see cref="Variant"/>.
/// </summary>
public sealed class CodeSample : ComponentBase
{
    /// <summary>What the sample shows, as it is written; it is not translated, being code.</summary>
    [Parameter, EditorRequired]
    public required RenderFragment ChildContent { get; set; }

    /// <summary>The variant of the sample; any value other than <see cref="CodeSampleVariant.Fill"/> is drawn as an outline.</summary>
    [Parameter]
    public CodeSampleVariant Variant { get; set; }

    /// <summary>Other attributes of the code element; the classes the sample brings for itself prevail over those.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private string VariantClass =>
        Variant == CodeSampleVariant.Fill ? "code-sample-fill" : "code-sample-outline";

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Required is not enforced at render time, so a missing child fails early here rather than
        // drawing an empty code element.
        ArgumentNullException.ThrowIfNull(ChildContent);
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "code");
        // Added before the class, so the sample's own class overrides any class the caller passes.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", "code-sample " + VariantClass);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
