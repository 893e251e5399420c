using System.Globalization;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>The project switcher's panel: open projects, then the projects you could open.</summary>
/// <remarks>
/// <para>
/// Projects are searched as the user types, off the interface thread. Each group label is shown
/// once above its projects, and the panel ends with the create line (when wired) and the close line.
/// </para>
/// <para>
/// A search that finds nothing offers to create the project searched for. A project line's action
/// opens that project in a new tab.
/// </para>
/// </remarks>
public sealed partial class ProjectsPopup : IDisposable
{
    private const string CloseLine = "close";
    private const string CreateLine = "create";
    private const string CreateSoughtLine = "create-sought";
    private const string CreateIcon = "general/add";
    private const string ProjectPrefix = "project:";
    private const string OpenInNewTabAction = "open-in-new-tab";

    private string _search = string.Empty;
    private SpacedSearch? _searches;
    private bool _searching;
    private IReadOnlyList<PopupCell> _cells = [];
    private OptionSearchResult? _found;
    private IReadOnlyList<ProjectSwitcherEntry>? _indexed;
    private Dictionary<string, ProjectSwitcherEntry>? _byKey;
    private object? _madeOf;

    /// <summary>Where the popup anchors.</summary>
    [Parameter, EditorRequired]
    public required PopupOrigin Origin { get; set; }

    /// <summary>The button the popup anchors to.</summary>
    [Parameter] public ElementReference? Trigger { get; set; }

    /// <summary>The popup's title.</summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>The open projects first, then the projects you could open.</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<ProjectSwitcherEntry> Projects { get; set; }

    /// <summary>
    /// The current project, keyed exactly as <see cref="ProjectSwitcherEntry.Key"/> is.
    /// </summary>
    [Parameter]
    public string? Current { get; set; }

    /// <summary>The label of the line that closes the current project.</summary>
    [Parameter, EditorRequired]
    public required string CloseLabel { get; set; }

    /// <summary>The note shown when no project is listed; absent, the localized default.</summary>
    [Parameter] public string? NotFoundText { get; set; }

    /// <summary>The label of the line that creates a project; absent, the localized default.</summary>
    [Parameter] public string? CreateLabel { get; set; }

    /// <summary>Creates a project: the searched text, or empty for the create line.</summary>
    [Parameter] public EventCallback<string> OnCreate { get; set; }

    /// <summary>Opens or returns to the project whose key is given.</summary>
    [Parameter] public EventCallback<string> OnChoose { get; set; }

    /// <summary>Closes the current project.</summary>
    [Parameter] public EventCallback OnCloseCurrent { get; set; }

    /// <summary>Opens the project whose key is given in a new tab.</summary>
    [Parameter] public EventCallback<string> OnOpenInNewTab { get; set; }

    /// <summary>Closes the popup.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Finds the options matching what has been typed, off the interface thread.</summary>
    /// <remarks>
    /// Absent, the projects are searched with <see cref="OptionSearch"/>.
    /// </remarks>
    [Parameter] public Func<string, CancellationToken, Task<OptionSearchResult>>? Search { get; set; }

    [Inject] private IStringLocalizer<ProjectsPopup> Text { get; set; } = default!;

    [Inject] private TimeProvider Clock { get; set; } = default!;

    private SpacedSearch Searches => _searches ??= new SpacedSearch(
        Clock, InvokeAsync, FoundAsync, DispatchExceptionAsync);

    public void Dispose() => _searches?.Dispose();

    protected override void OnParametersSet()
    {
        // The cells are remade only when something they read has changed.
        var made = (Projects, Current, Title, CloseLabel, NotFoundText, CreateLabel, Creates, OnOpenInNewTab.HasDelegate);
        // The tuple compares by value, so a render that hands over the same list instance, labels
        // and wiring keeps the cells. A list with equal contents but a new instance still counts
        // as a change.
        if (Equals(_madeOf, made))
        {
            return;
        }

        _madeOf = made;
        // The key index and the running search belong to one list instance. A new instance drops
        // the index so it is rebuilt from the new entries.
        if (!ReferenceEquals(_indexed, Projects))
        {
            _byKey = null;
            _indexed = Projects;
            // A search is re-run only if one was found or is in flight. With nothing typed, the
            // arrangement below already reads the new list.
            if (_found is not null || _searching)
            {
                // A new project list re-runs the search standing in the field.
                var asking = _search.Trim();
                if (asking.Length > 0)
                {
                    _searching = true;
                    // The task is discarded because the result arrives through FoundAsync.
                    // Exceptions are routed to DispatchExceptionAsync by the searcher.
                    _ = Searches.NowAsync(Search ?? SearchTheProjectsAsync, asking);
                }
            }
        }
        // A kept finding wins over the arrangement, so typed text stays filtered across parameter
        // changes. The finding may have come from the previous list, and matches missing from the
        // new index are skipped in Made.
        _cells = Made(_found ?? Arranged());
    }

    /// <summary>All projects in their arranged order, with nothing typed.</summary>
    private OptionSearchResult Arranged() =>
        OptionSearch.Find(string.Empty, Searched(Projects), CultureInfo.CurrentCulture, CancellationToken.None);

    /// <summary>The searched options, in the switcher's own order.</summary>
    private static IEnumerable<SearchedOption> Searched(IEnumerable<ProjectSwitcherEntry> projects) =>
        projects.Select(project => new SearchedOption
        {
            Value = project.Key,
            Label = project.Name,
            Group = project.Group,
            Leading = project.Favorite
        });

    /// <summary>
    /// The popup's cells: the header and search field, what search found (or the arrangement,
    /// with nothing typed) under their group labels, then the create and close lines.
    /// </summary>
    /// <param name="found">What the options finder reported.</param>
    private List<PopupCell> Made(OptionSearchResult found)
    {
        var projects = ByKey();
        var actions = Actions;
        var cells = new List<PopupCell>(found.Matches.Count);
        string? lastGroup = null;
        foreach (var match in found.Matches)
        {
            // A match whose key is no longer among the projects is dropped rather than shown. This
            // can happen when the result was computed against an older list.
            if (!projects.TryGetValue(match.Value, out var project))
            {
                continue;
            }

            // A label is added only where the group changes from the previous match. For groups A,
            // A, B, then A, there are three labels, because a group that returns is labelled
            // again.
            if (match.Group is { } group && group != lastGroup)
            {
                cells.Add(new PopupSeparator { Text = group });
            }
            // A match with no group also resets the tracker. A later grouped match after it
            // therefore shows its label again.
            lastGroup = match.Group;
            cells.Add(LineOf(project, actions));
        }

        var sought = found.Text;
        // The offer to create the searched text replaces the plain create line, so at most one
        // create line ever appears. It is made only when something was typed and nothing listed
        // survived.
        var proposal = Creates && cells.Count == 0 && sought.Length > 0;
        // The spare capacity covers the header, search field, proposal or note, separator, create
        // line and close line.
        var made = new List<PopupCell>(cells.Count + 6)
        {
            new PopupHeader { Text = Title },
            new PopupSearch { Placeholder = Text["ProjectsPopup_Search"] }
        };
        if (proposal)
        {
            made.Add(CreateLineOf(CreateSoughtLine, Text["ProjectsPopup_CreateSought", sought]));
        }
        if (cells.Count == 0)
        {
            // The note shows whenever no project line survived, including beside the create offer.
            made.Add(new PopupNote { Text = NotFoundText ?? Text["ProjectsPopup_NotFound"] });
        }
        made.AddRange(cells);
        made.Add(new PopupSeparator());
        if (Creates && !proposal)
        {
            made.Add(CreateLineOf(CreateLine, CreateLabel ?? Text["ProjectsPopup_Create"]));
        }
        made.Add(new PopupLine { Key = CloseLine, Label = CloseLabel });
        return made;
    }

    /// <summary>The projects by key, sparing a lookup per match.</summary>
    private Dictionary<string, ProjectSwitcherEntry> ByKey()
    {
        // The index is built lazily, once per list instance, and cleared in OnParametersSet when
        // the instance changes.
        if (_byKey is null)
        {
            _byKey = new Dictionary<string, ProjectSwitcherEntry>(Projects.Count, StringComparer.Ordinal);
            foreach (var project in Projects)
            {
                // Duplicate keys: the first entry wins.
                _ = _byKey.TryAdd(project.Key, project);
            }
        }
        return _byKey;
    }

    private static PopupLine CreateLineOf(string key, string label) => new()
    {
        Key = key,
        Label = label,
        Icon = CreateIcon
    };

    /// <summary>Whether a project can be created — only when the event is wired.</summary>
    private bool Creates => OnCreate.HasDelegate;

    /// <summary>
    /// The actions each project line carries; none unless opening in a new tab is wired.
    /// </summary>
    private IReadOnlyList<PopupLineAction>? Actions => OnOpenInNewTab.HasDelegate
        ?
        [
            new PopupLineAction
            {
                Key = OpenInNewTabAction,
                Icon = "general/openNewTab",
                Label = Text["ProjectsPopup_OpenInNewTab"]
            }
        ]
        : null;

    /// <summary>
    /// A choosable project line, checked when the project is open or current.
    /// </summary>
    private PopupProject LineOf(ProjectSwitcherEntry project, IReadOnlyList<PopupLineAction>? actions)
    {
        // Key equality here is ordinal, matching the ordinal index, so Current must use exactly
        // the same key.
        var isChecked = project.Open || project.Key == Current;
        return new PopupProject
        {
            Key = ProjectPrefix + project.Key,
            Label = project.Name,
            Initials = project.Initials,
            Color = project.Color,
            Path = project.Detail,
            Favorite = project.Favorite,
            Checked = isChecked,
            // A checked project carries no actions.
            Actions = isChecked ? null : actions
        };
    }

    /// <summary>Records the search and finds what it matches, off the interface thread.</summary>
    /// <param name="typed">The changed search text.</param>
    private void Find(string typed)
    {
        _search = typed;
        var asking = typed.Trim();
        // Whitespace-only input counts as empty. It stops any pending search and shows the full
        // arrangement at once, without waiting for a result.
        if (asking.Length == 0)
        {
            _searches?.Stop();
            _searching = false;
            _found = null;
            _cells = Made(Arranged());
            return;
        }

        _searching = true;
        // Searches.Ask is used here for typing, while NowAsync is used after a list change.
        Searches.Ask(Search ?? SearchTheProjectsAsync, asking);
    }

    /// <summary>Default search: the options finder, run off the interface thread.</summary>
    /// <param name="text">The text to find.</param>
    /// <param name="cancellationToken">Canceled once the query stops serving anyone.</param>
    private Task<OptionSearchResult> SearchTheProjectsAsync(string text, CancellationToken cancellationToken)
    {
        // The list and culture are captured on the interface thread so the background work does
        // not read component state.
        var projects = Projects;
        var culture = CultureInfo.CurrentCulture;
        return Task.Run(() => OptionSearch.Find(text, Searched(projects), culture, cancellationToken), cancellationToken);
    }

    /// <summary>Keeps the finding, unless the field has changed since it was asked for.</summary>
    /// <param name="result">The matches, paired with the text that found them.</param>
    private Task FoundAsync(OptionSearchResult result)
    {
        _searching = false;
        // A stale result is discarded, though the busy flag is still cleared. The comparison uses
        // trimmed text, so "ab " and "ab" count as the same query.
        if (result.Text.Length > 0 && result.Text == _search.Trim())
        {
            _found = result;
            _cells = Made(result);
        }
        // An explicit render is requested because this runs from the searcher's callback rather
        // than a UI event.
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>A project opens; choosing the close line closes the current project; a create line creates.</summary>
    /// <param name="key"><see cref="CreateLine"/> for the writer's default, <see cref="CreateSoughtLine"/> for the searched text, otherwise a <see cref="ProjectPrefix"/>ed project key.</param>
    private Task ChooseAsync(string key)
    {
        if (key == CreateSoughtLine)
        {
            // Unreachable unarmed — the cells arm the line only alongside Creates.
            return OnCreate.InvokeAsync(_found?.Text ?? _search.Trim());
        }

        if (key == CreateLine)
        {
            return OnCreate.InvokeAsync(string.Empty);
        }

        // Any key that is neither a create line nor prefixed is treated as the close line.
        return key.StartsWith(ProjectPrefix, StringComparison.Ordinal)
            ? OnChoose.InvokeAsync(key[ProjectPrefix.Length..])
            : OnCloseCurrent.InvokeAsync();
    }

    /// <summary>
    /// A line's action: opens a project line's project in a new tab.
    /// </summary>
    /// <param name="choice">The line and the action fired.</param>
    private Task ActAsync(PopupActionChoice choice)
    {
        if (choice.Action != OpenInNewTabAction || !choice.Line.StartsWith(ProjectPrefix, StringComparison.Ordinal))
        {
            // Only project lines open in a new tab.
            return Task.CompletedTask;
        }

        return OnOpenInNewTab.InvokeAsync(choice.Line[ProjectPrefix.Length..]);
    }
}
