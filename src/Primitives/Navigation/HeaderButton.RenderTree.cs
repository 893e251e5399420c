namespace Jalronor.Sdk.Ui.Primitives.Navigation
{
    public sealed partial class HeaderButton : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Jalronor.Sdk.Ui.Primitives.Feedback.Tooltip>(0);
            __builder.AddComponentParameter(1, "Text", Label);
            __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Jalronor.Sdk.Ui.Primitives.Feedback.TooltipTarget>)((context) => (__builder2) => {
                __builder2.OpenElement(3, "button");
                __builder2.AddAttribute(4, "type", "button");
                __builder2.AddAttribute(5, "id", Id);
                __builder2.AddAttribute(6, "class", "header-button");
                __builder2.AddAttribute(7, "aria-label", Label);
                __builder2.AddAttribute(8, "aria-describedby", context.DescribedBy);
                __builder2.AddAttribute(9, "aria-haspopup", Expanded.HasValue ? "true" : null);
                __builder2.AddAttribute(10, "aria-expanded", Said(Expanded));
                __builder2.AddAttribute(11, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClick));
                __builder2.AddElementReferenceCapture(13, (global::Microsoft.AspNetCore.Components.ElementReference __value) => {
                    _button = __value;
                }
                );
                __builder2.OpenElement(14, "span");
                __builder2.AddAttribute(15, "class", "header-button-face");
                __builder2.OpenElement(17, "span");
                __builder2.AddAttribute(18, "class", "header-glyph");
                __builder2.OpenComponent<global::Jalronor.Sdk.Ui.Primitives.Icons.Icon>(20);
                __builder2.AddComponentParameter(21, "Name", Icon);
                __builder2.AddComponentParameter(22, "Size", global::Jalronor.Sdk.Ui.Primitives.Icons.IconSize.Medium);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
