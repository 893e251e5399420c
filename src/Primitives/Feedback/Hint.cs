using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// A short note placed where its subject is. It is shown inline, either in regular weight or, where it reports an outcome, in a status colour
/// with a glyph. Where a <see cref="Tooltip"/> text is given, the hint is wrapped in a tooltip that shows that text under the pointer.
/// </summary>
public sealed class Hint : ComponentBase
{
    /// <summary>What the hint says.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>Where the hint came out; <see cref="HintStatus.Note"/> by default, the help text of a place.</summary>
    [Parameter]
    public HintStatus Status { get; set; }

    /// <summary>
    /// The most lines the text is cut at. Where the text is cut and no <see cref="Tooltip"/> is given, the full text becomes its title. Where
    /// this is null, the text is not cut.
    /// </summary>
    [Parameter]
    public int? Lines { get; set; }

    /// <summary>
    /// The text shown in a tooltip under the pointer; none by default. A hint worn under a text that its own title already shows, for example,
    /// should say more on that text instead of repeating it.
    /// </summary>
    [Parameter]
    public string? Tooltip { get; set; }

    /// <summary>Other attributes of the hint; the classes the hint owns for itself prevail over those.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    private string? Glyph => Status switch
    {
        HintStatus.Success => "status/success",
        HintStatus.Error => "status/error",
        HintStatus.Warning => "status/warning",
        _ => null
    };

    private string? CutClass => Lines switch
    {
        null => null,
        1 => "hint-text-line",
        _ => "hint-text-lines"
    };

    /// <summary>
    /// One line needs no variable, since its class cuts the text alone; for Lines = 3 the style is
    /// "--hint-lines: 3".
    /// </summary>
    private string? CutStyle => Lines is not null and > 1 ? $"--hint-lines: {Lines}" : null;

    /// <summary>
    /// A tooltip already carries the text that matters, so the title is given only when there is no
    /// tooltip.
    /// </summary>
    private string? CutTitle => Lines is not null && Tooltip is null ? Text : null;

    private string? StatusClass => Status switch
    {
        HintStatus.Success => "hint-success",
        HintStatus.Error => "hint-error",
        HintStatus.Warning => "hint-warning",
        _ => null
    };

    private RenderFragment Face => builder =>
    {
        builder.OpenElement(0, "span");
        // Added before the class, so the hint's own classes prevail over a class the caller
        // passes.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", "hint " + StatusClass);
        if (Glyph is not null)
        {
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", Glyph);
            builder.CloseComponent();
        }
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "hint-text " + CutClass);
        builder.AddAttribute(7, "style", CutStyle);
        builder.AddAttribute(8, "title", CutTitle);
        builder.AddContent(9, Text);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Zero or fewer lines has no meaning here, so it throws rather than hiding the text.
        if (Lines is not null and <= 0)
            throw new ArgumentOutOfRangeException(nameof(Lines), Lines, "A hint is cut in one line or more.");
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Tooltip is { } tooltip)
        {
            builder.OpenComponent<Tooltip>(0);
            builder.AddComponentParameter(1, "Text", tooltip);
            builder.AddComponentParameter(2, "Floating", true);
            // The tooltip's target is unused; the face is drawn as its content either way.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<TooltipTarget>)(_ => content => content.AddContent(4, Face)));
            builder.CloseComponent();
            return;
        }

        builder.AddContent(5, Face);
    }
}
