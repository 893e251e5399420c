using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Icons;

namespace Jalronor.Sdk.Ui.Primitives.Navigation;

/// <summary>
/// <para>
/// The project dropdown in the window header: the project's colour block with its initials, the project
/// name and a caret. It shares the header dropdown's styles.
/// </para>
/// <para>
/// When Busy, clicks are ignored, and once <see cref="Button.TheWait"/> has passed with the load still
/// running, the colour block gives way to a loader.
/// </para>
/// </summary>
public sealed class ProjectDropdown : ComponentBase, IDisposable
{
    /// <summary>
    /// The same scope as HeaderDropdown on purpose, so this button reuses the header dropdown's
    /// scoped styles.
    /// </summary>
    const string Scope = "b-header-dropdown";

    ElementReference _button;
    /// <summary>
    /// Non-null only while a countdown is running; it both marks that one is pending and lets Stop
    /// cancel it.
    /// </summary>
    CancellationTokenSource? _wait;
    /// <summary>
    /// True once the wait has passed during a load; it swaps the colour block for the loader until
    /// Busy goes false.
    /// </summary>
    bool _showing;

    /// <summary>The project's name, shown as text and used as the button's title.</summary>
    [Parameter, EditorRequired]
    public required string Label { get; set; }

    /// <summary>The letters on the colour block.</summary>
    [Parameter, EditorRequired]
    public required string Initials { get; set; }

    /// <inheritdoc cref="HeaderDropdown.Id"/>
    [Parameter]
    public string? Id { get; set; }

    /// <inheritdoc cref="HeaderDropdown.Expanded"/>
    [Parameter]
    public bool Expanded { get; set; }

    /// <summary>The block's colour.</summary>
    [Parameter]
    public ProjectColor Color { get; set; } = ProjectColor.None;

    /// <summary>Whether a load is in flight; the loader shows only if it lasts past the wait.</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <inheritdoc cref="HeaderDropdown.OnClick"/>
    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <inheritdoc cref="Primitives.Primitive.Element"/>
    public ElementReference? Element => _button;

    /// <summary>The time source for the loader's wait.</summary>
    [Inject]
    TimeProvider Clock { get; set; } = default!;    // Set by injection.

    /// <inheritdoc cref="Primitives.Primitive.FocusAsync"/>
    public ValueTask FocusAsync()
    {
        return _button.FocusAsync();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Stop();
    }

    /// <inheritdoc/>
    protected override void OnParametersSet()
    {
        // Starts a countdown only when none is running and the loader isn't already up, so
        // repeated renders while busy never stack timers. The task is not awaited, so rendering
        // carries on at once.
        if (Busy && _wait is null && !_showing)
            ShowLaterAsync();
        else if (!Busy)
        {
            // A load that ends resets the countdown and the loader together, so the next load
            // waits again before showing anything.
            Stop();
            _showing = false;
        }
    }

    /// <summary>Ignores clicks while busy.</summary>
    Task TakeAsync()
    {
        // The click still reaches this handler while busy, because the button is only
        // aria-disabled; the check here is what drops it.
        return Busy ? Task.CompletedTask : OnClick.InvokeAsync();
    }

    /// <summary>Shows the loader once TheWait has passed with the load still running.</summary>
    async Task ShowLaterAsync()
    {
        // Kept in a local as well as the field, so after the await this call disposes its own
        // source even if the field has changed.
        var wait = new CancellationTokenSource();
        _wait = wait;

        try
        {
            // Delays through the injected TimeProvider, so a fake clock can drive the wait in
            // tests.
            await Task.Delay(Button.TheWait, Clock, wait.Token);
        }
        catch (OperationCanceledException)
        {
            return;                         // The load ended first, and Stop disposed wait.
        }

        // Cleared before disposing so a later Stop doesn't cancel or dispose a source that is
        // already gone.
        _wait = null;
        wait.Dispose();
        _showing = true;
        // The delay ends outside the render context, so the re-render has to be dispatched through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Abandons the countdown, so a quick load never shows a flicker.</summary>
    void Stop()
    {
        // Cancelling wakes ShowLaterAsync through its cancellation catch, and it returns without
        // touching the field or the source again.
        _wait?.Cancel();
        _wait?.Dispose();
        _wait = null;
    }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "id", Id);
        builder.AddAttribute(3, "class", "header-dropdown header-dropdown-project");
        builder.AddAttribute(4, "title", Label);
        builder.AddAttribute(5, "aria-haspopup", "true");
        builder.AddAttribute(6, "aria-expanded", Expanded ? "true" : "false");
        // aria-disabled rather than the disabled attribute keeps the button focusable while it
        // announces that it is unavailable; null leaves the attribute off.
        builder.AddAttribute(7, "aria-disabled", Busy ? "true" : null);
        builder.AddAttribute(8, "aria-busy", Busy ? "true" : null);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakeAsync));
        builder.AddAttribute(10, Scope);
        builder.AddElementReferenceCapture(11, element => _button = element);

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "header-dropdown-face");
        builder.AddAttribute(14, Scope);

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "project-dropdown-icon");
        builder.AddAttribute(17, Scope);
        if (_showing)
        {
            builder.OpenComponent<Loader>(18);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<ProjectIcon>(19);
            builder.AddComponentParameter(20, "Initials", Initials);
            builder.AddComponentParameter(21, "Color", Color);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n        ");

        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "header-dropdown-label");
        builder.AddAttribute(25, Scope);

        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "header-dropdown-text");
        builder.AddAttribute(28, Scope);
        builder.AddContent(29, Label);
        builder.CloseElement();

        builder.AddMarkupContent(30, "\n            ");

        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "header-dropdown-arrow header-glyph");
        builder.AddAttribute(33, Scope);
        builder.OpenComponent<Icon>(34);
        builder.AddComponentParameter(35, "Name", "general/chevronDown");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
