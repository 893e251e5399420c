namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    public sealed partial class TableRow : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddMultipleAttributes(1, AdditionalAttributes);
            __builder.AddAttribute(2, "class", Classes);
            __builder.AddAttribute(3, "role", "row");
            __builder.AddAttribute(4, "aria-selected", Header || !Selectable ? null : Selected ? "true" : "false");

            if (Header)
            {
                __builder.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<bool>>(6);
                __builder.AddComponentParameter(7, "Name", HeaderOfTheRow);
                __builder.AddComponentParameter(8, "Value", true);
                __builder.AddComponentParameter(9, "IsFixed", true);
                __builder.AddComponentParameter(10, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(11, ChildContent);
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.AddContent(12, ChildContent);
            }

            __builder.CloseElement();
        }
    }
}
