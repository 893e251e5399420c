/*
 * Renders the grip as a single focusable span with the separator role. It exposes the current
 * Width as aria-valuenow and TableCell.MinimumWidth as aria-valuemin, and takes its label from the
 * localized TableCell_Resize text. Alt+arrow key presses go to PressAsync and double clicks go to
 * FitAsync. The element captured into _grip is what OnAfterRenderAsync passes to the script's keep
 * call and what FitAsync passes to fit.
 */
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    internal sealed partial class ColumnGrip : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IAsyncDisposable
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "table-cell-resize");
            builder.AddAttribute(2, "role", "separator");
            builder.AddAttribute(3, "tabindex", "0");
            builder.AddAttribute(4, "aria-orientation", "vertical");
            builder.AddAttribute(5, "aria-valuenow", Width);
            builder.AddAttribute(6, "aria-valuemin", TableCell.MinimumWidth);
            // Column falls back to an empty string, so the format argument is never null.
            builder.AddAttribute(7, "aria-label", Text["TableCell_Resize", Column ?? string.Empty].Value);
            builder.AddAttribute(8, "onkeydown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, PressAsync));
            // Keydown, double click and click are all stopped here, so working the grip never
            // reaches the cell or row beneath it.
            builder.AddEventStopPropagationAttribute(9, "onkeydown", true);
            builder.AddAttribute(10, "ondblclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, FitAsync));
            builder.AddEventStopPropagationAttribute(11, "ondblclick", true);
            // Click has no handler on the grip; it is only stopped from bubbling.
            builder.AddEventStopPropagationAttribute(12, "onclick", true);
            builder.AddElementReferenceCapture(13, (global::Microsoft.AspNetCore.Components.ElementReference element) => {
                _grip = element;
            }
            );
            builder.CloseElement();
        }
    }
}
