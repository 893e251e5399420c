/*
 * Holds the parameters of a summary tile that shows a value, a loading state or a failure, with an
 * OnRetry callback. It derives which of those three states applies.
 */
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Summary;

public sealed partial class SummaryTile
{
    [Parameter, EditorRequired] public required string Title { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public string? Detail { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? Failure { get; set; }
    [Parameter] public EventCallback OnRetry { get; set; }
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }
    [Inject] private IStringLocalizer<SummaryTile> Localized { get; set; } = null!;

    /// <summary>
    /// A failure outranks loading. With Failure set and Loading true, IsLoading is false and
    /// StateName is failed. With neither set, StateName is value.
    /// </summary>
    private bool IsLoading => Failure is null && Loading;
    private string StateName => Failure is not null
        ? "failed"
        : IsLoading ? "loading" : "value";
}
