/*
 * Renders a row as a div with role row. Header rows wrap ChildContent in a CascadingValue named
 * HeaderOfTheRow, so every TableCell inside receives Header true and writes the columnheader role.
 */
namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    public sealed partial class TableRow : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, AdditionalAttributes);
            builder.AddAttribute(2, "class", Classes);
            builder.AddAttribute(3, "role", "row");
            // A header row or an unselectable row writes no aria-selected; any other row writes
            // "true" or "false" from Selected.
            builder.AddAttribute(4, "aria-selected", Header || !Selectable ? null : Selected ? "true" : "false");

            if (Header)
            {
                builder.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<bool>>(6);
                builder.AddComponentParameter(7, "Name", HeaderOfTheRow);
                builder.AddComponentParameter(8, "Value", true);
                // The value is always true in this branch, so it is fixed and the children never
                // need to track changes to it.
                builder.AddComponentParameter(9, "IsFixed", true);
                builder.AddComponentParameter(10, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((content) => {
                    content.AddContent(11, ChildContent);
                }));
                builder.CloseComponent();
            }
            else
            {
                // Rows that are not headers cascade nothing, and their cells keep Header false,
                // which makes their role gridcell.
                builder.AddContent(12, ChildContent);
            }

            builder.CloseElement();
        }
    }
}
