using System.Collections.Generic;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// A banner: a message standing in a page or a pane, named by what it is and toned by
/// how serious it is. A lead text, a detail when one
/// is owed, and the actions it is willing to take, in the charcoal register the
/// toolbars use; a close control when the page gave it a handler, which hides it.
/// </summary>
/// <remarks>
/// Three lines, the stacked form. What the two tones are, their glyphs,
/// which of its parts the lead sits within and the marks that way round, and the chrome
/// that raises its corners and sets a gap are theme (Forms.css's Banners). Why
/// something stands, and whether its close works, are the page's.
///
/// The kind is required: a banner with no kind of its own has no tone to be drawn in.
/// </remarks>
public sealed partial class Banner : ComponentBase
{
    /// <summary>What the banner is about — the tone it is drawn in, and the glyph beside its text.</summary>
    [Parameter, EditorRequired]
    public required BannerKind Kind { get; set; }

    /// <summary>What the banner says, drawn first. Plain text, not markup.</summary>
    [Parameter, EditorRequired]
    public required string Text { get; set; }

    /// <summary>
    /// What is beneath the lead, drawn between it and the actions, in a smaller face
    /// Plain text; absent, and nothing is drawn where it would be.
    /// </summary>
    [Parameter]
    public string? Detail { get; set; }

    /// <summary>
    /// Whether the banner and the message lay a row instead: the glyph
    /// beside the message, and the close with them when the kind has one. False is the
    /// stacked form, as a <see cref="ToolbarPane"/> lays a banner across a pane where
    /// the message is the banner's and the chrome below it the page's.
    /// </summary>
    [Parameter]
    public bool Inline { get; set; }

    /// <summary>What to do about it — bare buttons, over when the pane has room and reflowed when it does not.</summary>
    [Parameter]
    public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Called when the close control is used. The control is drawn when this is given a
    /// handler; without one there is nothing to do about the banner, and the control is
    /// left out rather than left to lie.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Attributes the markup does not consume, laid on the banner's own element.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Supplies only the close control's label, under the key Banner_Close; the banner's own text
    /// and detail are shown as they are given.
    /// </summary>
    [Inject]
    private IStringLocalizer<Banner> Localized { get; set; } = default!;

    /// <summary>
    /// Reading Tone throws for any BannerKind value outside the four it names, such as a cast
    /// integer, so such a banner fails when it renders rather than drawing untoned. Example:
    /// Warning with Inline set gives "banner banner-warning banner-inline", the glyph
    /// "status/warning" and the role "status". Only Error takes the role "alert".
    /// </summary>
    private string Classes => Inline ? $"banner {Tone} banner-inline" : $"banner {Tone}";

    /// <summary>The banner's tone — the class its stylesheet is keyed by.</summary>
    private string Tone => Kind switch
    {
        BannerKind.Info => "banner-info",
        BannerKind.Error => "banner-error",
        BannerKind.Warning => "banner-warning",
        BannerKind.Success => "banner-success",
        _ => throw new InvalidOperationException($"The kind {Kind} is not one a banner is drawn in."),
    };

    /// <summary>The glyph beside the text, named by the kind it stands for — theme atlas, not built-in.</summary>
    private string Glyph => "status/" + Kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Its place in the page as it sits: raised for the one whose announcement has to be
    /// immediate, and status beside it, where an assistive agent waits it out.
    /// </summary>
    private string Role => Kind == BannerKind.Error ? "alert" : "status";
}
