using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// A row of mutually exclusive options, for a choice that is visible at all times: play mode,
/// fit, alignment, view mode. Unlike a <c>Select</c>, there is no popup.
///
/// It is a radio group, not a tab list. A tab list says "reveal this panel" and would hide the
/// neighbours; this says "set this field", and the neighbours all stay on the screen.
/// </summary>
public sealed class SegmentedControl : ComponentBase
{
    // The scope attribute the component's isolated styles select on.
    private const string Scope = "b-fjoyl5ybur";

    /// <summary>
    /// The options, in document order. Order is preserved as given; there is no sorting and no
    /// de-duplication, because both would change what the reader and the arrow keys see.
    /// </summary>
    [Parameter, EditorRequired] public required IReadOnlyList<SegmentedOption> Options { get; set; }

    /// <summary>The chosen value, or none when nothing is chosen.</summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Two-way binding of the chosen value.</summary>
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>What this control is, for a screen reader. Required: the options name their own choice, not the field.</summary>
    [Parameter, EditorRequired] public required string Label { get; set; }

    /// <summary>
    /// The id the chosen segment takes, so a <c>&lt;label for&gt;</c> elsewhere can name the
    /// group. No other segment gets one, because two elements with the same id are invalid.
    /// </summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Whether neither a pointer nor the keyboard may change the value.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Whether the chosen option can be toggled off, leaving nothing chosen. False by default.
    /// </summary>
    [Parameter] public bool Clearable { get; set; }

    /// <summary>Whether options that have an icon show only the icon, with the label in a tooltip.</summary>
    [Parameter] public bool IconsOnly { get; set; }

    /// <summary>Extra attributes to put on the group, so a caller can style it or give it a test id.</summary>
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Keyed by option value and refilled by the element reference capture on every render, so
    /// focus can follow the keyboard to whichever segment becomes the chosen one.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _segments = new();

    // The value to put focus on after the render that applies it.
    private string? _focus;

    /// <summary>The segment that takes the tab stop: the chosen one, or the first available when none is.</summary>
    private int Reachable
    {
        get
        {
            var index = IndexOf(Value);

            // When the value matches no option, the tab stop falls to the first enabled option.
            // When every option is disabled this is -1, and no segment gets tabindex 0.
            return index >= 0 ? index : FirstAvailable();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus only moves in the render where the parent has written the new value back. Until
        // then the old segment is still the chosen one. The field is cleared before the await so a
        // render during focusing does not focus twice.
        if (_focus is { } value && value == Value && _segments.TryGetValue(value, out var button))
        {
            _focus = null;

            await button.FocusAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", "segmented-control " + (Disabled ? "segmented-control-disabled" : null));
        builder.AddAttribute(3, "role", "radiogroup");
        builder.AddAttribute(4, "aria-label", Label);
        builder.AddAttribute(5, "aria-disabled", Disabled ? "true" : null);
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, MoveAsync));
        builder.AddAttribute(7, Scope);

        for (var i = 0; i < Options.Count; i++)
        {
            var option = Options[i];
            // A for loop shares one variable across iterations, so the lambdas below need this
            // per-iteration copy.
            var at = i;

            if (IconsOnly && option.Icon != null)
            {
                builder.OpenComponent<Tooltip>(8);
                builder.AddComponentParameter(9, "Text", option.Label);
                // The tooltip supplies its own description id, so the button inside it is the
                // element it describes.
                builder.AddComponentParameter(10, "ChildContent", (RenderFragment<TooltipTarget>)(target => inner =>
                    inner.AddContent(11, Segment(option, at, target.DescribedBy))));
                // Option values must be unique. The keys, the reference lookup and IndexOf all
                // identify an option by its value alone.
                builder.SetKey(option.Value);
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(12, Segment(option, at, null));
            }
        }

        builder.CloseElement();
    }

    private RenderFragment Segment(SegmentedOption option, int at, string? describedBy)
    {
        var chosen = option.Value == Value;
        var alone = IconsOnly && option.Icon != null;

        return builder =>
        {
            builder.OpenElement(13, "button");
            // When nothing is chosen, no element carries the id.
            builder.AddAttribute(14, "id", chosen ? Id : null);
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "segmented-button " + (chosen ? "segmented-selected" : null) + " " + (alone ? "segmented-icon-only" : null));
            builder.AddAttribute(17, "role", "radio");
            builder.AddAttribute(18, "data-value", option.Value);
            builder.AddAttribute(19, "aria-label", option.Label);
            builder.AddAttribute(20, "aria-checked", chosen ? "true" : "false");
            builder.AddAttribute(21, "aria-describedby", describedBy);
            // Roving tab stop: one segment is in the tab order, and the arrow keys move within the
            // group.
            builder.AddAttribute(22, "tabindex", at == Reachable ? 0 : -1);
            builder.AddAttribute(23, "disabled", Disabled || option.Disabled);
            builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PressAsync(option)));
            builder.AddAttribute(25, Scope);
            builder.SetKey(option.Value);
            builder.AddElementReferenceCapture(26, reference => _segments[option.Value] = reference);

            if (option.Icon != null)
            {
                builder.OpenComponent<Icon>(27);
                builder.AddComponentParameter(28, "Name", option.Icon);
                builder.CloseComponent();
            }

            if (!alone)
            {
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "segmented-label");
                builder.AddAttribute(31, Scope);
                builder.AddContent(32, option.Label);
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    private int IndexOf(string? value)
    {
        for (var i = 0; i < Options.Count; i++)
        {
            if (Options[i].Value == value)
            {
                return i;
            }
        }

        return -1;
    }

    private int FirstAvailable()
    {
        for (var i = 0; i < Options.Count; i++)
        {
            if (!Options[i].Disabled)
            {
                return i;
            }
        }

        return -1;
    }

    private Task PressAsync(SegmentedOption option)
    {
        if (Disabled || option.Disabled)
        {
            return Task.CompletedTask;
        }

        if (option.Value == Value)
        {
            // Pressing the chosen option raises no change unless Clearable is set, in which case
            // it clears the value.
            return Clearable ? ValueChanged.InvokeAsync(null) : Task.CompletedTask;
        }

        return ValueChanged.InvokeAsync(option.Value);
    }

    private Task MoveAsync(KeyboardEventArgs key)
    {
        // Up and down go with left and right.
        var step = key.Key switch
        {
            "ArrowLeft" or "ArrowUp" => -1,
            "ArrowRight" or "ArrowDown" => 1,
            _ => 0,
        };

        if (step == 0 || Disabled)
        {
            return Task.CompletedTask;
        }

        var at = IndexOf(Value);
        // With nothing chosen, an arrow in either direction takes the first available option
        // rather than a neighbour.
        var next = at < 0 ? FirstAvailable() : NextAvailable(at, step);

        if (next < 0)
        {
            return Task.CompletedTask;
        }

        // Selection follows focus, as in a radio group. The focus target is recorded before the
        // change so that the render applying it can move focus.
        _focus = Options[next].Value;

        return ValueChanged.InvokeAsync(Options[next].Value);
    }

    private int NextAvailable(int at, int step)
    {
        // The arrow keys wrap rather than stopping at the ends, and a disabled option is
        // skipped rather than stopped at.
        for (var offset = 1; offset < Options.Count; offset++)
        {
            // C# % keeps the dividend's sign, hence the second modulo. With 4 options, at 0 and
            // step -1: -1 % 4 is -1, then (-1 + 4) % 4 is 3.
            var candidate = (((at + step * offset) % Options.Count) + Options.Count) % Options.Count;

            if (!Options[candidate].Disabled)
            {
                return candidate;
            }
        }

        // The loop stops at Count - 1, so the current option is never returned. With one option,
        // or all others disabled, the value stays as it is.
        return -1;
    }
}
