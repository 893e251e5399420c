using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui.Primitives.Tables;

/// <summary>
/// A row of a table — a <c>div</c> with <c>role="row"</c> — which tells its cells
/// whether it is the header.
/// </summary>
public sealed partial class TableRow : ComponentBase
{
	/// <summary>
	/// The name a header row cascades <c>true</c> under to its cells (see <see cref="TableCell"/>).
	/// </summary>
	internal const string HeaderOfTheRow = "Jalronor.Sdk.Ui.TableRow.Header";

	[Parameter]
	public bool Header { get; set; }

	/// <summary>
	/// Whether the row may be picked at all (default <c>true</c>); a row that may not
	/// writes no <c>aria-selected</c>.
	/// </summary>
	[Parameter]
	public bool Selectable { get; set; } = true;

	/// <summary>Whether the row is disabled.</summary>
	[Parameter]
	public bool Disabled { get; set; }

	[Parameter]
	public bool Selected { get; set; }

	[Parameter]
	public string? Class { get; set; }

	[Parameter]
	public RenderFragment? ChildContent { get; set; }

	[Parameter(CaptureUnmatchedValues = true)]
	public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

	protected override void OnParametersSet()
	{
		// Names are compared ignoring case, so "Role" is refused as well as "role". The check runs
		// on every parameter set.
		if (AdditionalAttributes is not null)
		{
			foreach (var name in AdditionalAttributes.Keys)
			{
				if (Named.TryGetValue(name, out var parameter))
				{
					throw new InvalidOperationException(
						$"A row of a table was given the attribute '{name}', which it writes itself from its parameter {parameter}.");
				}
			}
		}

		// Header true, Selected false, Disabled true and Class "x" give "table-row table-header
		// table-row-disabled x".
		Classes = ClassesOf(Header, Selected, Disabled, Class);
	}

	/// <summary>
	/// The row's class, by itself so that every row says it the same way.
	/// </summary>
	internal static string ClassesOf(bool header, bool selected, bool disabled, string? given)
		=> $"table-row{(header ? " table-header" : null)}{(selected ? " table-row-selected" : null)}{(disabled ? " table-row-disabled" : null)}{(string.IsNullOrWhiteSpace(given) ? null : $" {given}")}";

	/// <summary>
	/// Writes a row — its attributes, its class, <c>role="row"</c> and
	/// <c>aria-selected</c> — around the cells given, for a component that opens a row
	/// of its own.
	/// </summary>
	internal static void Write(
		RenderTreeBuilder builder,
		string classes,
		string? selected,
		IReadOnlyDictionary<string, object>? attributes,
		RenderFragment? cells)
	{
		builder.OpenElement(13, "div");
		// Attributes given here come before class and role, so the row's own class and role
		// written after them replace any given.
		builder.AddMultipleAttributes(14, attributes);
		builder.AddAttribute(15, "class", classes);
		builder.AddAttribute(16, "role", "row");
		// A null selected writes no aria-selected at all.
		builder.AddAttribute(17, "aria-selected", selected);
		builder.AddContent(19, cells);
		builder.CloseElement();
	}

	/// <summary>
	/// The row's class, as written — the parameters', assembled once however many times
	/// the markup is read meanwhile.
	/// </summary>
	string Classes { get; set; } = "table-row";

	/// <summary>The attributes the row writes itself, and the parameter each is written from.</summary>
	static readonly Dictionary<string, string> Named = new(StringComparer.OrdinalIgnoreCase)
	{
		["aria-selected"] = nameof(Selected),
		["role"] = nameof(Header)
	};
}
