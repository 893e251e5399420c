using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Primitives.Actions;

/// <summary>
/// A rule of the kit that stands upright between two of the buttons of a <see cref="Toolbar"/>.
/// </summary>
/// <seealso cref="ToolbarButton"/>
public sealed class ToolbarSeparator : ComponentBase
{
	/// <summary>The separator, a <c>&lt;span role="separator"&gt;</c> of vertical orientation.</summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddMarkupContent(0, "<span class=\"toolbar-separator\" role=\"separator\" aria-orientation=\"vertical\"></span>");
}
