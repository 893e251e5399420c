/*
 * Renders a named icon from the injected icon set as a span whose classes come from the size and
 * from whether the glyph is painted. The glyph is looked up again only when the name changes. An
 * unpainted glyph uses the one merged drawing from IconPair when one can be built; otherwise both
 * variants are rendered in separate light and dark spans.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Primitives.Icons;

public sealed class Icon : ComponentBase
{
	private const string Scope = "b-xa76hvo8wq";

	[Parameter, EditorRequired]
	public required string Name { get; set; }

	[Parameter]
	public IconSize Size { get; set; }

	[Parameter]
	public string? Label { get; set; }
	[Parameter]
	public bool Tinted { get; set; }

	private IconGlyph? _glyph;
	private string? _drawn;
	private string? _vector;

	/// <summary>
	/// False while no glyph is found; otherwise true when the glyph has no dark variant or Tinted
	/// is set.
	/// </summary>
	private bool Painted => _glyph is { } shape && (shape.Painted || Tinted);

	private string Box
	{
		get
		{
			// The default value and any size other than Medium, Large or Fill fall back to the
			// small classes.
			return Size switch
			{
				IconSize.Medium => Painted ? "icon icon-medium icon-painted" : "icon icon-medium",
				IconSize.Large => Painted ? "icon icon-large icon-painted" : "icon icon-large",
				IconSize.Fill => Painted ? "icon icon-fill icon-painted" : "icon icon-fill",
				_ => Painted ? "icon icon-small icon-painted" : "icon icon-small"
			};
		}
	}
	[Inject]
	private IIconSet Glyphs { get; set; } = null!;

	protected override void OnParametersSet()
	{
		// The comparison is ordinal, so a null lookup result is kept until the name changes.
		if (!string.Equals(_drawn, Name, StringComparison.Ordinal))
		{
			_glyph = Glyphs.Glyph(Name);
			_drawn = Name;
		}

		// IconPair.Of yields null when the two variants cannot be merged into one drawing.
		_vector = _glyph switch
		{
			null => null,
			var glyph when Painted => glyph.Markup,
			{ } glyph => IconPair.Of(glyph)
		};
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "span");
		builder.AddAttribute(1, "class", Box);
		builder.AddAttribute(2, "data-icon", Name);
		// A null value omits the attribute, so only a labelled icon gets role and aria-label.
		builder.AddAttribute(3, "role", Label is null ? null : "img");
		builder.AddAttribute(4, "aria-label", Label);
		builder.AddAttribute(5, "aria-hidden", Label is null ? "true" : null);
		builder.AddAttribute(6, Scope);

		if (_vector is { } vector)
		{
			builder.AddContent(7, new MarkupString(vector));
		}
		else if (_glyph is { DarkMarkup: { } dark } glyph)
		{
			// Reached only for an unpainted glyph whose variants could not be merged.
			builder.OpenElement(8, "span");
			builder.AddAttribute(9, "class", "icon-light");
			builder.AddAttribute(10, Scope);
			builder.AddContent(11, new MarkupString(glyph.Markup));
			builder.CloseElement();
			builder.AddMarkupContent(12, "\n        ");
			builder.OpenElement(13, "span");
			builder.AddAttribute(14, "class", "icon-dark");
			builder.AddAttribute(15, Scope);
			builder.AddContent(16, new MarkupString(dark));
			builder.CloseElement();
		}

		builder.CloseElement();
	}
}
