using Jalronor.Sdk.Ui.Components.Forms;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Overlays;

public sealed partial class NameDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// How long the reply stays unchanged before the name is offered again.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMilliseconds(300);

    private readonly string _fieldId = $"name-{Guid.NewGuid():N}";
    private string _written = string.Empty;
    private TextField? _field;
    private SpacedAsk<Validation>? _validation;
    private string? _asked;

    // The name that was last put to the host, and what it answered for it;
    // `null` until an answer comes back.
    private string? _validated;
    private string? _invalid;

    // Whether the name has been edited since the host last refused one.
    private bool _edited;
    private string? _lastRefusal;
    private bool _wasBusy;
    private bool _focusRefused;

    [Inject]
    private IStringLocalizer<NameDialog> Text { get; set; }

    [Inject]
    private TimeProvider Clock { get; set; }

    /// <summary>
    /// The dialog’s title.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>
    /// The field’s label.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>
    /// The name to rename; `null` to create one. The field starts from it
    /// when renaming, from <see cref="Suggestion"/> or empty when creating.
    /// </summary>
    [Parameter]
    public string? Value { get; set; }

    /// <summary>
    /// The name to start the field from, when creating. Ignored when
    /// renaming.
    /// </summary>
    [Parameter]
    public string? Suggestion { get; set; }

    /// <summary>
    /// A hint about the name; `null` for none.
    /// </summary>
    [Parameter]
    public string? Hint { get; set; }

    /// <summary>
    /// A second opinion on the name while it is being typed, returned as
    /// the message to show; `null` when the name is acceptable. Is asked at
    /// most every <see cref="Interval"/>, so it may wait on the network.
    /// </summary>
    [Parameter]
    public Func<string, CancellationToken, Task<string?>>? Validate { get; set; }

    /// <summary>
    /// How long the reply stays unchanged before the name is offered to
    /// <see cref="Validate"/> again.
    /// </summary>
    [Parameter]
    public TimeSpan Interval { get; set; } = DefaultInterval;

    /// <summary>
    /// The submit button’s label; a localized default when `null`.
    /// </summary>
    [Parameter]
    public string? SubmitLabel { get; set; }

    /// <summary>
    /// Whether the host is submitting the name — shows progress and
    /// disables every control.
    /// </summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// A refusal by the host, shown next to the field, e.g. that the name
    /// is already taken.
    /// </summary>
    /// <remarks>
    /// Hidden the moment the name is edited, and shown again when the host
    /// passes a new one, or the same one once it stops being busy.
    /// </remarks>
    [Parameter]
    public string? Refusal { get; set; }

    /// <summary>
    /// Fires with the name when the user applies it; the host can close
    /// the dialog in it.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSubmit { get; set; }

    /// <summary>
    /// Fires when the user cancels; the host can remove the dialog in it.
    /// </summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Extra attributes for the name’s field.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, object?>? FieldAttributes { get; set; }

    /// <summary>
    /// Comparisons, validation and the submitted value all use the trimmed name, so surrounding
    /// spaces never count as a change.
    /// </summary>
    private string Trimmed => _written.Trim();

    /// <summary>
    /// Without Validate, a leftover answer is ignored.
    /// </summary>
    private string? Invalid => Validate == null ? null : _invalid;

    private bool Validated =>
        Validate == null || string.Equals(_validated, Trimmed, StringComparison.Ordinal);

    private string? Refused => _edited ? null : Refusal;

    private string? Error => Invalid ?? Refused;

    /// <summary>
    /// Renaming to the same trimmed name is blocked: with Value " a ", typing "a" cannot be
    /// submitted. This does not wait for validation; SubmitAsync flushes it first.
    /// </summary>
    private bool CanSubmit =>
        !Busy && Trimmed.Length > 0 &&
        !string.Equals(Trimmed, Value?.Trim() ?? string.Empty, StringComparison.Ordinal) &&
        Error == null;

    protected override void OnInitialized()
    {
        _written = Value ?? Suggestion ?? string.Empty;
        // When the last callback fires, the name last asked is stored as answered with no error,
        // so it does not stay unvalidated.
        _validation = new(
            Clock,
            Interval,
            InvokeAsync,
            TakeTheValidation,
            _ => TakeTheValidation(new(_asked ?? Trimmed, null)));

        // false: the starting name was not typed, so it goes through NowAsync rather than Ask.
        AskTheValidation(false);
    }

    public void Dispose() =>
        _validation?.Dispose();

    protected override void OnParametersSet()
    {
        if (Value != null && Suggestion != null)
        {
            throw new InvalidOperationException(
                $"{nameof(NameDialog)} takes {nameof(Value)}, to rename, or {nameof(Suggestion)}, to create, and not both.");
        }

        // A refusal is shown again when its text changes, or when the host goes from busy to idle
        // and still passes the same text. This also queues focusing the field.
        if (Refusal != null && (Refusal != _lastRefusal || _wasBusy && !Busy))
        {
            _edited = false;
            _focusRefused = true;
        }

        _lastRefusal = Refusal;
        _wasBusy = Busy;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus only while the refusal is actually shown. The flag is cleared before the await, so
        // a render during focusing does not focus again.
        if (_focusRefused && Refused != null && _field != null)
        {
            _focusRefused = false;
            await _field.FocusAsync();
        }
    }

    private void Write(string written)
    {
        _written = written;
        // Any edit hides the refusal until the host sends a new one.
        _edited = true;

        AskTheValidation(true);
    }

    private void AskTheValidation(bool typed)
    {
        var validate = Validate;
        if (validate == null || _validation == null)
        {
            return;
        }

        var name = Trimmed;
        // Edits that only change surrounding spaces do not ask again.
        if (string.Equals(name, _asked, StringComparison.Ordinal))
        {
            return;
        }

        _asked = name;

        Func<CancellationToken, Task<Validation>> asked = async cancellation =>
        {
            // The answer carries the name it was asked for. An answer for an older name then
            // leaves Validated false.
            var error = await Task.Run(
                () => validate(name, cancellation),
                cancellation);
            return new(name, error);
        };

        if (typed)
        {
            _validation.Ask(asked);
        }
        else
        {
            _validation.NowAsync(asked);
        }
    }

    private Task TakeTheValidation(Validation answered)
    {
        _validated = answered.Name;
        _invalid = answered.Error;

        // The answer can arrive outside a UI event, so the dialog re-renders explicitly.
        StateHasChanged();

        return Task.CompletedTask;
    }

    private async Task SubmitAsync()
    {
        // Flushes, so the name is only offered as typed when the host has
        // said so.
        if (!Validated && _validation != null)
        {
            await _validation.FlushAsync();
        }

        // Checked again after the flush: an error in the flushed answer still blocks submitting.
        if (!CanSubmit)
        {
            return;
        }

        // Lets the refusal the host returns for this submit show, even if it has the same text as
        // before.
        _edited = false;
        await OnSubmit.InvokeAsync(Trimmed);
    }

    /// <summary>
    /// Cancelling does nothing while busy, whichever way it is triggered, matching the disabled
    /// button.
    /// </summary>
    private Task CancelAsync() =>
        Busy ? Task.CompletedTask : OnCancel.InvokeAsync();

    private async Task SelectAsync()
    {
        if (_field is not null)
        {
            await _field.SelectAsync();
        }
    }

    private sealed record Validation(string Name, string? Error);
}
