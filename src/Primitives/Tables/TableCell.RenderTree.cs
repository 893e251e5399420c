namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    public sealed partial class TableCell : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (Resizable)
            {
                __builder.OpenElement(0, "span");
                __builder.AddAttribute(1, "aria-colindex", ColumnIndex);
                __builder.AddAttribute(2, "title", Title);
                __builder.AddMultipleAttributes(3, AdditionalAttributes);
                __builder.AddAttribute(4, "class", Classes + " table-cell-resizable");
                __builder.AddAttribute(5, "role", Role);
                __builder.OpenElement(7, "span");
                __builder.AddAttribute(8, "class", "table-cell-text");
                __builder.AddContent(10, ChildContent);
                __builder.CloseElement();
                __builder.AddMarkupContent(11, "\n        ");
                __builder.AddContent(12, Grip);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "aria-colindex", ColumnIndex);
                __builder.AddAttribute(15, "title", Title);
                __builder.AddMultipleAttributes(16, AdditionalAttributes);
                __builder.AddAttribute(17, "class", Classes);
                __builder.AddAttribute(18, "role", Role);
                __builder.AddContent(20, ChildContent);
                __builder.CloseElement();
            }
        }
    }
}
