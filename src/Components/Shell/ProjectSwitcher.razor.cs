using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// The project switcher as a component: a <see cref="ProjectDropdown">trigger</see> and
/// <see cref="ProjectsPopup">its panel</see>.
/// </summary>
public sealed partial class ProjectSwitcher : ComponentBase
{
    private static int _switchers;
    /// <summary>
    /// The counter is static and incremented atomically, so each instance gets a distinct id in the
    /// process. The popup then anchors beside the id of its own trigger.
    /// </summary>
    private readonly string _id = "project-switcher-" + Interlocked.Increment(ref _switchers);
    private ProjectDropdown? _dropdown;
    private bool _open;

    /// <summary>The current project's name.</summary>
    [Parameter, EditorRequired]
    public required string Name { get; set; }

    /// <summary>The current project's initials, dressing the trigger beside the name.</summary>
    [Parameter, EditorRequired]
    public required string Initials { get; set; }

    /// <summary>The current project's color.</summary>
    [Parameter]
    public ProjectColor Color { get; set; }

    /// <summary>The project switcher's title.</summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>The projects, open ones first.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<ProjectSwitcherEntry> Projects { get; set; }

    /// <summary>The current project's key. See <see cref="ProjectsPopup.Current"/>.</summary>
    [Parameter]
    public string? Current { get; set; }

    /// <summary>The line that closes the current project (see <see cref="ProjectsPopup.CloseLabel"/>).</summary>
    [Parameter, EditorRequired]
    public required string CloseLabel { get; set; }

    /// <summary>
    /// The project being opened. Present, the trigger shows it as busy and does not open the panel.
    /// </summary>
    [Parameter] public string? Opening { get; set; }

    /// <summary>See <see cref="ProjectsPopup.NotFoundText"/>.</summary>
    [Parameter] public string? NotFoundText { get; set; }

    /// <summary>See <see cref="ProjectsPopup.CreateLabel"/>.</summary>
    [Parameter] public string? CreateLabel { get; set; }

    /// <summary>Creates a project — see <see cref="ProjectsPopup.OnCreate"/>.</summary>
    [Parameter] public EventCallback<string> OnCreate { get; set; }

    /// <summary>Closes the current project — see <see cref="ProjectsPopup.OnCloseCurrent"/>.</summary>
    [Parameter] public EventCallback OnCloseCurrent { get; set; }

    /// <summary>Raised before the panel opens.</summary>
    [Parameter] public EventCallback OnOpening { get; set; }

    /// <summary>Opens or returns to the project whose key is given.</summary>
    [Parameter] public EventCallback<string> OnChoose { get; set; }

    /// <summary>Opens a project in a new tab — see <see cref="ProjectsPopup.OnOpenInNewTab"/>.</summary>
    [Parameter] public EventCallback<string> OnOpenInNewTab { get; set; }

    /// <summary>Finds the options matching what has been typed — see <see cref="ProjectsPopup.Search"/>.</summary>
    [Parameter] public Func<string, CancellationToken, Task<OptionSearchResult>>? Search { get; set; }

    [Inject] private IStringLocalizer<ProjectSwitcher> Text { get; set; } = default!;

    public ValueTask FocusAsync() => _dropdown?.FocusAsync() ?? ValueTask.CompletedTask;

    /// <summary>
    /// While a project opens, the trigger shows a localized "opening" text with the name of that
    /// project instead of the current name.
    /// </summary>
    private string Label => Opening is { } project
        ? Text["ProjectSwitcher_Opening", project]
        : Name;

    private async Task ToggleAsync()
    {
        // The trigger is busy while a project opens; a click landing meanwhile does nothing.
        if (Opening is not null)
        {
            return;
        }

        if (_open)
        {
            Close();
        }
        else
        {
            // The callback is awaited before the panel opens, so its handler can refresh Projects
            // first. If it throws, the panel stays closed.
            await OnOpening.InvokeAsync();
            _open = true;
        }
    }

    /// <summary>
    /// Close only drops the flag. Removing the popup from the render tree disposes it, which stops
    /// its pending search.
    /// </summary>
    private void Close() => _open = false;
}
