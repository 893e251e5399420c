using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Tooltip = Jalronor.Sdk.Ui.Primitives.Feedback.Tooltip;

namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>
/// The header's own button — an icon glyph with its label as the button's name —
/// inside a <see cref="Tooltip"/> that shows that same label.
/// </summary>
public sealed partial class HeaderButton : ComponentBase
{
	[Parameter, EditorRequired]
	public required string Icon { get; set; }

	[Parameter, EditorRequired]
	public required string Label { get; set; }

	[Parameter]
	public string? Id { get; set; }

	/// <summary>
	/// Whether what the button opens is open; <c>null</c> for a button that opens nothing.
	/// </summary>
	[Parameter]
	public bool? Expanded { get; set; }

	/// <summary>
	/// Bound to the button itself, not to the Tooltip around it.
	/// </summary>
	[Parameter]
	public EventCallback OnClick { get; set; }

	/// <summary>
	/// The button's own element — not the <see cref="Tooltip"/>'s, the one this component
	/// embeds.
	/// </summary>
	public ElementReference? Element => _button;

	/// <summary>Puts the focus on the button itself.</summary>
	public ValueTask FocusAsync() => _button.FocusAsync();

	/// <summary>
	/// Captured inside the Tooltip's content, so it holds the button only after that content has
	/// rendered. Until then Element still has a value: a default reference, never null.
	/// </summary>
	ElementReference _button;

	/// <summary>
	/// <c>null</c> writes no attribute at all — the button speaks of being expanded only
	/// when <see cref="Expanded"/> has a value.
	/// </summary>
	static string? Said(bool? state) => state switch
	{
		true => "true",
		false => "false",
		_ => null
	};
}
