/*
 * Turns a value and a maximum into the fill width of a progress bar, and a null value means
 * progress of unknown extent. The derived properties guard against a NaN, zero or negative maximum
 * and a NaN value, so the width stays between 0% and 100%.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// Reports how far a long-running step has got, and whether it can be stopped. There
/// is no percentage column to align digits in, so none is kept.
/// </summary>
public sealed partial class ProgressBar : ComponentBase
{
    private readonly string _labelId = $"progress-{Guid.NewGuid():N}";

    [Parameter]
    [EditorRequired]
    public required string Label { get; set; }

    [Parameter]
    public double? Value { get; set; }

    [Parameter]
    public double Maximum { get; set; } = 100;

    [Parameter]
    public bool ShowsLabel { get; set; } = true;

    [Parameter]
    public string? Hint { get; set; }

    [Parameter]
    public string? ValueText { get; set; }

    [Parameter]
    public ProgressStatus Status { get; set; }

    [Parameter]
    public EventCallback OnStop { get; set; }

    [Parameter]
    public bool Stopping { get; set; }

    [Inject]
    private IStringLocalizer<ProgressBar> Text { get; set; } = null!;

    /// <summary>
    /// A NaN, zero or negative maximum becomes 0, which later forces an empty fill.
    /// </summary>
    private double Whole => double.IsNaN(Maximum) || Maximum <= 0d ? 0d : Maximum;

    /// <summary>
    /// Clamps into 0..Whole, so a Value of 150 with a Maximum of 100 gives 100, and a NaN value
    /// gives 0.
    /// </summary>
    private double Done => Value is { } v && !double.IsNaN(v) && Whole > 0d ? Math.Clamp(v, 0d, Whole) : 0d;

    private bool Indeterminate => Value is null;

    /// <summary>
    /// Custom value text is shown only while progress is determinate, and the hint stands in
    /// otherwise.
    /// </summary>
    private string? TextOfTheValue => !Indeterminate && ValueText is not null ? ValueText : Hint;

    private string StatusClass => Status switch
    {
        ProgressStatus.Warning => "progress-bar-status-warning",
        ProgressStatus.Error => "progress-bar-status-error",
        _ => "progress-bar-status-none"
    };

    /// <summary>
    /// Written in the invariant culture so the decimal separator is a dot, and 25 of 200 gives
    /// "width: 12.5%".
    /// </summary>
    private string FillStyle => string.Create(
        CultureInfo.InvariantCulture,
        $"width: {(Whole == 0d ? 0d : Done / Whole * 100d).ToString("0.####", CultureInfo.InvariantCulture)}%");

    private static string Number(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
