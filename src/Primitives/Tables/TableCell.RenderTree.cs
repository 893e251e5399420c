/*
 * Renders a cell as a span whose aria-colindex, class and role were worked out in OnParametersSet.
 * A resizable cell also wraps ChildContent in a text span and appends the Grip fragment, which
 * renders a ColumnGrip.
 */
namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    public sealed partial class TableCell : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            // Resizable needs both a Width and an OnResize delegate; for example, Width 120 with
            // no delegate takes the plain branch.
            if (Resizable)
            {
                builder.OpenElement(0, "span");
                // ColumnIndex is null when the cascaded place is zero or less, and a null value
                // writes no aria-colindex.
                builder.AddAttribute(1, "aria-colindex", ColumnIndex);
                builder.AddAttribute(2, "title", Title);
                builder.AddMultipleAttributes(3, AdditionalAttributes);
                // The class is written after AdditionalAttributes, so any class among them is
                // overridden by this one.
                builder.AddAttribute(4, "class", Classes + " table-cell-resizable");
                builder.AddAttribute(5, "role", Role);
                builder.OpenElement(7, "span");
                builder.AddAttribute(8, "class", "table-cell-text");
                builder.AddContent(10, ChildContent);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\n        ");
                builder.AddContent(12, Grip);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "aria-colindex", ColumnIndex);
                builder.AddAttribute(15, "title", Title);
                builder.AddMultipleAttributes(16, AdditionalAttributes);
                builder.AddAttribute(17, "class", Classes);
                builder.AddAttribute(18, "role", Role);
                builder.AddContent(20, ChildContent);
                builder.CloseElement();
            }
        }
    }
}
