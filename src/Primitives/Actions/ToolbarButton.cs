using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Primitives.Actions;

/// <summary>
/// A button of a <see cref="Toolbar"/>: a glyph, optionally its label, and a tooltip that names it.
/// </summary>
/// <seealso cref="Toolbar"/>
/// <seealso cref="ToolbarSeparator"/>
public sealed partial class ToolbarButton : ComponentBase, IHandleEvent
{
	/// <summary>
	/// The icon of the glyph that the button carries, as the <see cref="Icon"/> component of the kit names it
	/// - the library and the glyph of one, separated by a slash, <c>"general/add"</c>.
	/// </summary>
	[Parameter] public string? Icon { get; set; }

	/// <summary>The words that name what is to become of pressing the button - the accessible name of it.</summary>
	[Parameter, EditorRequired] public required string Label { get; set; }

	/// <summary>A button that writes its own name - <em>Remove</em>, <em>Clear</em>, <em>Search</em> - next to the glyph.</summary>
	[Parameter] public bool ShowsLabel { get; set; }

	/// <summary>Whether the button is toggled on or off - its hand over of <c>aria-pressed</c>.</summary>
	[Parameter] public bool? Toggled { get; set; }

	/// <summary>Whether what the button opens is open, on the button that opens one - its hand over of <c>aria-expanded</c>.</summary>
	[Parameter] public bool? Expanded { get; set; }

	/// <summary>Whether the button opens something, so that the arrow of the kit tells of it.</summary>
	[Parameter] public bool Dropdown { get; set; }

	/// <summary>Whether the button draws the arrow of one that opens something.</summary>
	private bool HasArrow => Dropdown;

	/// <summary>A short mark drawn beside the glyph of the button, spoken by its own text.</summary>
	[Parameter] public string? Mark { get; set; }

	/// <summary>The keyboard shortcut of the button, shown in its tooltip.</summary>
	[Parameter] public string? Shortcut { get; set; }

	/// <summary>On which side of the button its tooltip waits for the pointer.</summary>
	[Parameter] public TooltipPlacement TooltipPlacement { get; set; }

	/// <summary>Whether the button is spent, and reads that about its pressing.</summary>
	[Parameter] public bool Disabled { get; set; }

	/// <summary>The sentence on what the button misses, by it being spent - shown in its tooltip and given as its accessible description.</summary>
	[Parameter] public string? Unavailable { get; set; }

	/// <summary>Further attributes of the button, an identifier the DevTools find it by for one.</summary>
	[Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

	/// <summary>The code that is behind the button.</summary>
	[Parameter] public EventCallback OnClick { get; set; }

	/// <summary>
	/// Giving a reason makes the button spent even when Disabled is false, so the two never
	/// disagree about pressing.
	/// </summary>
	private bool IsDisabled => Disabled || Unavailable is not null;

	/// <summary>
	/// A button that only draws a glyph always needs a tooltip to name it; a written label needs
	/// one only to carry the reason or the shortcut.
	/// </summary>
	private bool Tooltipped => !ShowsLabel || Unavailable is not null || Shortcut is not null;

	private ElementReference _button;
	/// <summary>
	/// Only a button that writes its label gets the arrow class; a glyph-only dropdown draws its
	/// own arrow and keeps the plain classes.
	/// </summary>
	internal string Classes => (ShowsLabel, HasArrow, Toggled is true) switch
	{
		( false,     _,        false ) => "toolbar-button",
		( false,     _,        true  ) => "toolbar-button toolbar-button-toggled",
		( true,      false,    false ) => "toolbar-button toolbar-button-text",
		( true,      false,    true  ) => "toolbar-button toolbar-button-text toolbar-button-toggled",
		( true,      true,     false ) => "toolbar-button toolbar-button-text toolbar-button-with-arrow",
		( true,      true,     true  ) => "toolbar-button toolbar-button-text toolbar-button-with-arrow toolbar-button-toggled",
	};

	/// <summary>The HTML <c>&lt;button></c> of the kit, in case another component ought to <see cref="ElementReferenceExtensions.FocusAsync" /> it.</summary>
	public ElementReference? Element => _button;

	/// <summary>Sets the keyboard focus of the browser upon the <c>&lt;button></c> of the kit.</summary>
	/// <returns>When the browser has set it there.</returns>
	public ValueTask FocusAsync() => _button.FocusAsync();

	/// <summary>Rejects a button that writes no label and draws no glyph.</summary>
	protected override void OnParametersSet()
	{
		// Checked on every parameter set, so a button later switched to ShowsLabel false without
		// an icon throws then, not only at first render. An empty icon counts as none.
		if (ShowsLabel is false && string.IsNullOrEmpty(Icon))
			throw new ArgumentException($"A button of a toolbar that writes no label draws a glyph, and '{Label}' was given none.", nameof(Icon));
	}

	/// <summary>Invokes the callback of an event without rendering the button again afterwards.</summary>
	Task IHandleEvent.HandleEventAsync(EventCallbackWorkItem callback, object? arg) => callback.InvokeAsync(arg);

	/// <summary>
	/// Null leaves the attribute off entirely, so a button that is no toggle never reads as not
	/// pressed.
	/// </summary>
	private static string? Said(bool? state) => state switch
	{
		true => "true",
		false => "false",
		null => null
	};

	/// <summary>Asynchronously invokes the <see cref="OnClick" />, unless the button has been spent.</summary>
	private Task ClickAsync() => IsDisabled ? Task.CompletedTask : OnClick.InvokeAsync();

	/// <summary>The button itself, with its glyph, its words, its arrow and its mark.</summary>
	private RenderFragment Face(string? describedBy) => builder =>
	{
		builder.OpenElement(0, "button");

		// Spread first, so that type, class and the aria attributes written after it win over a
		// caller's attribute of the same name.
		builder.AddMultipleAttributes(1, AdditionalAttributes);

		// Without an explicit type a button inside a form would submit it.
		builder.AddAttribute(2, "type", "button");
		builder.AddAttribute(3, "class", Classes);

		// What writes its name beside its glyph is already said by the very words, what it does not is said by these.
		builder.AddAttribute(4, "aria-label", ShowsLabel ? null : Label);

		// The reason for being spent is read as a description even where the tooltip is never
		// shown.
		builder.AddAttribute(5, "aria-description", Unavailable);

		// Null when no tooltip wraps the button, which leaves the attribute off.
		builder.AddAttribute(6, "aria-describedby", describedBy);

		builder.AddAttribute(7, "aria-pressed", Said(Toggled));
		builder.AddAttribute(8, "aria-expanded", Said(Expanded));

		// A false value leaves the attribute off, so the button only renders disabled when it is.
		builder.AddAttribute(9, "disabled", IsDisabled);
		// ClickAsync checks IsDisabled again, so a click that slips through the disabled attribute
		// still invokes nothing.
		builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClickAsync));

		builder.AddElementReferenceCapture(10, element => _button = element);
		if (!string.IsNullOrEmpty(Icon))
		{
			builder.OpenComponent<Icon>(11);
			builder.AddComponentParameter(12, nameof(Primitives.Icons.Icon.Name), Icon);
			builder.CloseComponent();
		}

		if (ShowsLabel)
		{
			builder.OpenElement(13, "span");
			builder.AddAttribute(14, "class", "toolbar-button-label");
			builder.AddContent(15, Label);
			builder.CloseElement();
		}

		// A labelled dropdown gets the chevron after its words; a glyph-only one gets the compact
		// dropdown glyph instead.
		if (HasArrow && ShowsLabel)
		{
			builder.OpenElement(16, "span");
			builder.AddAttribute(17, "class", "toolbar-button-arrow");
			builder.OpenComponent<Icon>(18);
			builder.AddComponentParameter(19, nameof(Primitives.Icons.Icon.Name), "general/chevronDown");
			builder.CloseComponent();
			builder.CloseElement();
		}
		else if (HasArrow)
		{
			builder.OpenElement(20, "span");
			builder.AddAttribute(21, "class", "toolbar-button-dropdown");
			builder.OpenComponent<Icon>(22);
			builder.AddComponentParameter(23, nameof(Primitives.Icons.Icon.Name), "dropdown");
			builder.CloseComponent();
			builder.CloseElement();
		}

		if (Mark is not null)
		{
			builder.OpenElement(24, "span");
			builder.AddAttribute(25, "class", "toolbar-button-mark");

			// Drawn, so that it is spoken - a bare span over the words of a button is nothing at all to a screen
			// reader.
			builder.AddAttribute(26, "role", "img");
			builder.AddAttribute(27, "aria-label", Mark);
			builder.CloseElement();
		}

		builder.CloseElement();
	};

	/// <summary>A button with a tooltip of its own, that describes it, - the bare button otherwise.</summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Label, shortcut and reason all go into the tooltip, and Face receives its id so the
		// button is described by it.
		if (Tooltipped)
		{
			builder.OpenComponent<Tooltip>(0);
			builder.AddComponentParameter(1, nameof(Tooltip.Text), Label);
			builder.AddComponentParameter(2, nameof(Tooltip.Shortcut), Shortcut);
			builder.AddComponentParameter(3, nameof(Tooltip.Detail), Unavailable);
			builder.AddComponentParameter(4, nameof(Tooltip.Placement), TooltipPlacement);
			builder.AddAttribute(5, nameof(Tooltip.ChildContent), (RenderFragment<TooltipTarget>)(context => Face(context.DescribedBy)));
			builder.CloseComponent();
		}
		else
			builder.AddContent(6, Face(null));
	}
}
