using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Primitives.Tables
{
    internal sealed partial class ColumnGrip : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IAsyncDisposable
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "table-cell-resize");
            __builder.AddAttribute(2, "role", "separator");
            __builder.AddAttribute(3, "tabindex", "0");
            __builder.AddAttribute(4, "aria-orientation", "vertical");
            __builder.AddAttribute(5, "aria-valuenow", Width);
            __builder.AddAttribute(6, "aria-valuemin", TableCell.MinimumWidth);
            __builder.AddAttribute(7, "aria-label", Text["TableCell_Resize", Column ?? string.Empty].Value);
            __builder.AddAttribute(8, "onkeydown", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, PressAsync));
            __builder.AddEventStopPropagationAttribute(9, "onkeydown", true);
            __builder.AddAttribute(10, "ondblclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, FitAsync));
            __builder.AddEventStopPropagationAttribute(11, "ondblclick", true);
            __builder.AddEventStopPropagationAttribute(12, "onclick", true);
            __builder.AddElementReferenceCapture(13, (global::Microsoft.AspNetCore.Components.ElementReference __value) => {
                _grip = __value;
            }
            );
            __builder.CloseElement();
        }
    }
}
