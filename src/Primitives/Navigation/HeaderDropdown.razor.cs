using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>
/// A dropdown trigger in the window header: a face with an optional icon, a label and a caret. The owner
/// decides what happens on a click.
/// </summary>
public sealed class HeaderDropdown : ComponentBase
{
    /// <summary>
    /// The scope attribute every element carries so the component's scoped styles match it; it is
    /// shared with ProjectDropdown so both pick up the same header dropdown styles.
    /// </summary>
    const string Scope = "b-header-dropdown";

    ElementReference _button;

    /// <summary>The visible text, also used as the button's title.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>
    /// The id of the rendered button. Null leaves the attribute off.
    /// </summary>
    [Parameter]
    public string? Id { get; set; }

    /// <summary>An icon on the face. Without one, its wrapper is left out.</summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>Whether the popup is open; read out as aria-expanded.</summary>
    [Parameter]
    public bool Expanded { get; set; }

    /// <summary>The light variant: adds the light class and drops the glyph class from the icon and caret.</summary>
    [Parameter]
    public bool Light { get; set; }

    /// <summary>Runs on a click.</summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>
    /// Example: with Light on, the button gets "header-dropdown header-dropdown-light".
    /// </summary>
    string Classes => Light ? "header-dropdown header-dropdown-light" : "header-dropdown";

    /// <summary>
    /// Null in the light variant, so the icon and caret classes end with a trailing space and no
    /// glyph class.
    /// </summary>
    string? Glyph => Light ? null : "header-glyph";
    
    /// <inheritdoc cref="Primitives.Primitive.Element"/>
    public ElementReference? Element => _button;

    /// <inheritdoc cref="Primitives.Primitive.FocusAsync"/>
    public ValueTask FocusAsync()
    {
        return _button.FocusAsync();
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "class", Classes);
        builder.AddAttribute(4, "title", Label);
        builder.AddAttribute(5, "aria-haspopup", "true");
        builder.AddAttribute(6, "aria-expanded", Expanded ? "true" : "false");
        // Wrapping OnClick with this as the receiver lets the component re-render after the
        // owner's handler runs.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddAttribute(8, Scope);
        // Captured on each render so FocusAsync and Element reach the live button; before the
        // first render the reference is still empty.
        builder.AddElementReferenceCapture(9, element => _button = element);

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "header-dropdown-face");
        builder.AddAttribute(12, Scope);

        // The icon wrapper is rendered only when an icon name is given, so the face holds just the
        // label and caret.
        if (Icon is not null)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "header-dropdown-icon " + Glyph);
            builder.AddAttribute(15, Scope);
            builder.OpenComponent<Icons.Icon>(16);
            builder.AddComponentParameter(17, "Name", Icon);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "header-dropdown-label");
        builder.AddAttribute(20, Scope);

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "header-dropdown-text");
        builder.AddAttribute(23, Scope);
        builder.AddContent(24, Label);
        builder.CloseElement();

        // Keeps the whitespace between the text and the caret that the markup would have had, so
        // inline spacing matches.
        builder.AddMarkupContent(25, "\n            ");

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "header-dropdown-arrow " + Glyph);
        builder.AddAttribute(28, Scope);
        builder.OpenComponent<Icons.Icon>(29);
        builder.AddComponentParameter(30, "Name", "general/chevronDown");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
