using System.Globalization;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// Shows a project as a coloured badge with its initials. The colour alone never
/// carries the meaning, so the letters stay visible too and a person who cannot tell
/// the colours apart still sees which project this is.
/// </summary>
public sealed partial class ProjectIcon : ComponentBase
{
    [Parameter]
    public ProjectColor Color { get; set; } = ProjectColor.None;

    [Parameter]
    [EditorRequired]
    public required string Initials { get; set; }

    /// <summary>
    /// Every size but Large is drawn small, the default included.
    /// </summary>
    [Parameter]
    public ProjectIconSize Size { get; set; }

    // At most two letters, so a long or wide name cannot push its neighbours out of
    // the row. A combining mark counts with the base letter it belongs to, so a
    // two-letter shortening is not cut apart in the middle of one.
    private string Letters
    {
        get
        {
            StringInfo characters = new(Initials);

            // For example, "ÅBC" with the ring written as a combining mark is four characters but
            // three elements, and gives "ÅB", which is three characters.
            return characters.LengthInTextElements <= 2
                ? Initials
                : characters.SubstringByTextElements(0, 2);
        }
    }

    private string SizeClass => Size == ProjectIconSize.Large ? "project-icon-large" : "project-icon-small";

    /// <summary>
    /// The default None, and any colour not listed, falls to the neutral class.
    /// </summary>
    private string Colour => Color switch
    {
        ProjectColor.Amber => "project-icon-amber",
        ProjectColor.Rust => "project-icon-rust",
        ProjectColor.Olive => "project-icon-olive",
        ProjectColor.Grass => "project-icon-grass",
        ProjectColor.Ocean => "project-icon-ocean",
        ProjectColor.Sky => "project-icon-sky",
        ProjectColor.Cobalt => "project-icon-cobalt",
        ProjectColor.Violet => "project-icon-violet",
        ProjectColor.Plum => "project-icon-plum",
        _ => "project-icon-none"
    };
}
