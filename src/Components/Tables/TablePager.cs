using System.Globalization;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// Pages through a <see cref="Table{TItem}"/>: the range of rows shown, a field for the page, a
/// picker for the page size, and buttons for the previous and next pages.
/// </summary>
/// <remarks>
/// <para>
/// <b>Already made in CSS:</b> <c>.table-pager</c>, <c>.table-pager-group</c>,
/// <c>.table-pager-range</c>, <c>.table-pager-separator</c>, <c>.table-pager-page</c>,
/// <c>.table-pager-field</c> and <c>.table-pager-last</c>.
/// </para>
/// <para>
/// The size picker is shown only where <see cref="Sizes"/> holds more than one size, in a group of
/// its own apart from the range.
/// </para>
/// </remarks>
public sealed class TablePager : ComponentBase
{
    [Inject] IStringLocalizer<TablePager> Text { get; set; } = default!;

    [Parameter][EditorRequired] public required TablePage Value { get; set; }

    [Parameter] public EventCallback<TablePage> ValueChanged { get; set; }
    
    /// <summary>
    /// The sizes a page may take.
    /// </summary>
    [Parameter][EditorRequired] public required IReadOnlyList<int> Sizes { get; set; }

    /// <summary>
    /// Whether <see cref="Sizes"/> holds more than one size to choose between.
    /// </summary>
    bool OffersSizes { get; set; }

    IReadOnlyList<DropdownOption> SizeOptions { get; set; } = [];

    /// <summary>
    /// The rows out there, when known; <see langword="null"/> when the total is not.
    /// </summary>
    [Parameter] public long? Total { get; set; }

    /// <summary>
    /// Whether a page after this one is there, where no last page is known.
    /// </summary>
    [Parameter] public bool HasMore { get; set; }

    /// <inheritdoc cref="Table{TItem}.TotalIsMinimum"/>
    [Parameter] public bool TotalIsMinimum { get; set; }

    /// <summary>
    /// The last page, on a total that is not uncertain; <see langword="null"/> when the total is
    /// unknown or only a minimum.
    /// </summary>
    long? LastPage =>
        Total is { } total && !TotalIsMinimum ? Math.Max(1, (total + Value.Size - 1) / Value.Size) : null;

    /// <summary>
    /// Makes a page after <see cref="Value"/> out there to go to.
    /// </summary>
    bool HasNext => LastPage is { } last ? Value.Number < last : HasMore;

    protected override void OnParametersSet()
    {
        // The options are rebuilt only when the sizes or the culture change.
        if (!ReferenceEquals(Sizes, _offered) ||
            !Equals(CultureInfo.CurrentCulture, _offeredIn))
        {
            _offered = Sizes;
            _offeredIn = CultureInfo.CurrentCulture;

            var options = new DropdownOption[Sizes.Count];
            // Sizes that appear twice still count as one in deciding whether to offer a choice, so
            // 25 and 25 show no picker.
            var offered = new HashSet<int>();

            for (var i = 0; i < Sizes.Count; i++)
            {
                offered.Add(Sizes[i]);

                options[i] = new()
                {
                    Value = Sizes[i].ToString(CultureInfo.InvariantCulture),
                    Label = Sizes[i].ToString("N0", CultureInfo.CurrentCulture)
                };
            }

            SizeOptions = options;
            OffersSizes = offered.Count > 1;
        }

        // A page other than the one shown drops whatever was being typed into the field.
        if (_shown != Value)
        {
            _shown = Value;
            _typed = null;
        }
    }
    
    /// <summary>
    /// Says where the page comes in the rows out there: the empty range when there are none to say,
    /// a range in those reached when the total is uncertain.
    /// </summary>
    string RangeOf(long total)
    {
        // Only an exact total of 0 has no range; a minimum of 0 still says which rows are reached.
        if (total is 0 && TotalIsMinimum is false)
        {
            return Text["TablePager_RangeEmpty"];
        }
        
        // The range is worked in long, so page times size cannot overflow int; page 3 at size 25
        // gives 51 to 75.
        var first = (Value.Number - 1L) * Value.Size + 1;
        var last = (long)Value.Number * Value.Size;
        // On an exact total the last page is cut short at the total, so 51 to 60 of 60; on a
        // minimum the full page is shown, since more rows may lie past it.
        var through = TotalIsMinimum ? last : Math.Min(last, total);
        
        return Text[TotalIsMinimum ? "TablePager_RangeOfMoreThan" : "TablePager_Range",
            first.ToString("N0", CultureInfo.CurrentCulture),
            through.ToString("N0", CultureInfo.CurrentCulture),
            total.ToString("N0", CultureInfo.CurrentCulture)];
    }

    /// <summary>
    /// Holds the text in the box until the page is chosen, and <see langword="null"/> where there is
    /// nothing being typed.
    /// </summary>
    string? _typed;

    /// <summary>
    /// The page the field was last shown for, so a different one from the caller drops what was
    /// typed.
    /// </summary>
    TablePage _shown = default!;

    /// <summary>
    /// The sizes last spread over the options, as the culture they were spread in, so the options are
    /// not rebuilt by every render.
    /// </summary>
    IReadOnlyList<int>? _offered;
    CultureInfo? _offeredIn;

    void Type(string typed) => _typed = typed;

    /// <summary>
    /// Goes to the typed page at Enter; Escape gives the typing up, and the rest let it be, Tab
    /// among them.
    /// </summary>
    Task PressAsync(KeyboardEventArgs key)
    {
        if (string.Equals(key.Key, "Escape", StringComparison.Ordinal))
        {
            _typed = null;
            return Task.CompletedTask;
        }

        // Any key other than Enter, or Enter with nothing typed, lets the field be, so Tab moves
        // focus without going anywhere.
        if (!string.Equals(key.Key, "Enter", StringComparison.Ordinal) || _typed is not { } typed)
        {
            return Task.CompletedTask;
        }

        // The typing is dropped before parsing, so the field shows the page again whether the text
        // turns out to be a number or not.
        _typed = null;

        // Text that is no page number is dropped.
        if (!long.TryParse(typed, NumberStyles.None, CultureInfo.InvariantCulture, out var wanted))
        {
            return Task.CompletedTask;
        }
        
        // The page is clamped to between 1 and the last page, or to int.MaxValue where no last
        // page is known, before it is narrowed to int; typing 0 goes to page 1, and typing past
        // the last page goes to the last one.
        var clamped = (int)Math.Clamp(wanted, 1, Math.Min(LastPage ?? int.MaxValue, int.MaxValue));
        
        return GoAsync(Value with { Number = clamped });
    }

    /// <summary>
    /// Goes to the first page at the size picked.
    /// </summary>
    Task ResizeAsync(string size)
    {
        // A size that is no positive whole number is ignored, which keeps the division by
        // Value.Size in LastPage from meeting zero through the picker.
        if (!int.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var wanted) || wanted <= 0)
        {
            return Task.CompletedTask;
        }
        
        // A new size starts again at page 1, because the old page number counts rows at the old
        // size.
        return GoAsync(new() { Number = 1, Size = wanted });
    }

    Task PreviousAsync()
    {
        if (Value.Number <= 1)
        {
            return Task.CompletedTask;
        }

        return GoAsync(Value with { Number = Value.Number - 1 });
    }

    /// <summary>
    /// Pages forwards, where a next page is there to go to.
    /// </summary>
    Task NextAsync()
    {
        if (HasNext is false)
        {
            return Task.CompletedTask;
        }

        return GoAsync(Value with { Number = Value.Number + 1 });
    }

    /// <summary>
    /// Hands the page on to the caller, unless it is the one already shown.
    /// </summary>
    Task GoAsync(TablePage page)
    {
        // Going to the page already shown raises nothing, so Previous on page 1 or the same size
        // picked again stays quiet.
        if (page == Value)
        {
            return Task.CompletedTask;
        }
        
        // Value and _shown are set ahead of the callback, so OnParametersSet does not take the
        // page the caller hands back as a new one and drop the typing.
        Value = page;
        _shown = page;
        
        return ValueChanged.InvokeAsync(page);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-pager");
        builder.AddAttribute(2, "role", "navigation");
        builder.AddAttribute(3, "aria-label", Text["TablePager_Label"].Value);

        if (OffersSizes)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "table-pager-group");
            builder.OpenComponent<ToolbarDropdown>(6);
            builder.AddComponentParameter(7, "Label", Text["TablePager_PageSize"].Value);
            builder.AddComponentParameter(8, "Options", SizeOptions);
            builder.AddComponentParameter(9, "Value", Value.Size.ToString(CultureInfo.InvariantCulture));
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, ResizeAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // With no total, neither the range nor its separator is drawn, and only the page field and
        // buttons are.
        if (Total is { } total)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "table-pager-group");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "table-pager-range");
            builder.AddContent(15, RangeOf(total));
            builder.CloseElement();
            builder.AddMarkupContent(16, " ");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "table-pager-separator");
            builder.AddAttribute(19, "aria-hidden", "true");
            builder.AddContent(20, Text["TablePager_Separator"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "table-pager-group");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "table-pager-page");
        builder.AddContent(25, Text["TablePager_Page"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "table-pager-field");
        builder.OpenComponent<TextField>(29);
        // The field shows the typing while there is some, and otherwise the page number.
        builder.AddComponentParameter(30, "Value", _typed ?? Value.Number.ToString(CultureInfo.InvariantCulture));
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, Type));
        builder.AddComponentParameter(32, "Label", Text["TablePager_PageField"].Value);
        builder.AddComponentParameter(33, "Type", TextFieldType.Number);
        builder.AddComponentParameter(34, "SelectsOnFocus", true);
        builder.AddComponentParameter(35, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, PressAsync));
        builder.CloseComponent();
        builder.CloseElement();

        // The "of" count is drawn only where the last page is known: an exact total, not a
        // minimum.
        if (LastPage is { } last)
        {
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "table-pager-last");
            builder.AddContent(38, Text["TablePager_Of", last.ToString("N0", CultureInfo.CurrentCulture)].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(39, " ");

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "table-pager-group");
        builder.OpenComponent<ToolbarButton>(42);
        builder.AddComponentParameter(43, "Label", Text["TablePager_Previous"].Value);
        builder.AddComponentParameter(44, "ShowsLabel", true);
        // Both buttons are disabled on the same tests PreviousAsync and NextAsync make, so a press
        // that gets through anyway does nothing.
        builder.AddComponentParameter(45, "Disabled", Value.Number <= 1);
        builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create(this, PreviousAsync));
        builder.CloseComponent();
        builder.AddMarkupContent(47, " ");
        builder.OpenComponent<ToolbarButton>(48);
        builder.AddComponentParameter(49, "Label", Text["TablePager_Next"].Value);
        builder.AddComponentParameter(50, "ShowsLabel", true);
        builder.AddComponentParameter(51, "Disabled", !HasNext);
        builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create(this, NextAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}
