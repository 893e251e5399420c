/*
 * Renders the header button inside a Tooltip whose text is the same Label, so the one label is
 * both the button's accessible name and its tooltip. The Tooltip hands its child content a
 * TooltipTarget, and the button writes that target's DescribedBy onto itself. The button's face is
 * an Icon at medium size, and clicks go to OnClick. The button element is captured into _button,
 * which Element and FocusAsync read, so both need a first render to refer to a real element.
 */
namespace Jalronor.Sdk.Ui.Primitives.Navigation
{
    public sealed partial class HeaderButton : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenComponent<global::Jalronor.Sdk.Ui.Primitives.Feedback.Tooltip>(0);
            builder.AddComponentParameter(1, "Text", Label);
            builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Jalronor.Sdk.Ui.Primitives.Feedback.TooltipTarget>)((context) => (content) => {
                content.OpenElement(3, "button");
                content.AddAttribute(4, "type", "button");
                content.AddAttribute(5, "id", Id);
                content.AddAttribute(6, "class", "header-button");
                content.AddAttribute(7, "aria-label", Label);
                content.AddAttribute(8, "aria-describedby", context.DescribedBy);
                // When Expanded is null this value is null, and a null value leaves the attribute
                // out entirely.
                content.AddAttribute(9, "aria-haspopup", Expanded.HasValue ? "true" : null);
                // Said maps true to "true", false to "false" and null to null, so a button that
                // opens nothing writes neither aria-haspopup nor aria-expanded.
                content.AddAttribute(10, "aria-expanded", Said(Expanded));
                content.AddAttribute(11, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClick));
                content.AddElementReferenceCapture(13, (global::Microsoft.AspNetCore.Components.ElementReference element) => {
                    _button = element;
                }
                );
                // The nesting is face span, then glyph span, then Icon; the three CloseElement
                // calls below shut the glyph span, the face span and the button, in that order.
                content.OpenElement(14, "span");
                content.AddAttribute(15, "class", "header-button-face");
                content.OpenElement(17, "span");
                content.AddAttribute(18, "class", "header-glyph");
                content.OpenComponent<global::Jalronor.Sdk.Ui.Primitives.Icons.Icon>(20);
                content.AddComponentParameter(21, "Name", Icon);
                content.AddComponentParameter(22, "Size", global::Jalronor.Sdk.Ui.Primitives.Icons.IconSize.Medium);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }
            ));
            builder.CloseComponent();
        }
    }
}
