using System.Globalization;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OptionSearch = Jalronor.Sdk.Ui.Primitives.Inputs.OptionSearch;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// A <see cref="HeaderChoice"/>'s option popup: a <see cref="Popup"/> with the
/// <see cref="PopupRole.Listbox"/> role, shown beside the chooser.
/// </summary>
/// <remarks>
/// <para>Its rows are, in order: a searchbox once there are <see cref="HeaderChoice.SearchFrom"/> or more
/// options, the <see cref="PartialHint"/> note, the <see cref="NoneLabel"/> choice, the options, and the
/// <see cref="ManageLabel"/> line.</para>
/// <para>A typed query is answered by the caller's <see cref="Search"/>, or otherwise by
/// <see cref="OptionSearch.Find(string, IEnumerable{SearchedOption}, CultureInfo, CancellationToken)"/>
/// over <see cref="Options"/>. Only the options that match are then shown.</para>
/// </remarks>
public sealed class HeaderChoicePopup : ComponentBase, IDisposable
{
    /// <summary>
    /// the row key of the <b>none</b> choice
    /// </summary>
    private const string NoneLine = "none";

    /// <summary>
    /// the row key of the <b>manage</b> line
    /// </summary>
    private const string ManageLine = "manage";

    /// <summary>
    /// put in front of every option's key in its row key, so that no option's row can take the
    /// <see cref="NoneLine"/> or <see cref="ManageLine"/> key
    /// </summary>
    private const string OptionPrefix = "option:";
    private SpacedSearch? _searches;
    private bool _searching;
    private OptionSearchResult? _found;
    private IReadOnlyList<HeaderChoiceOption>? _indexed;
    private Dictionary<string, HeaderChoiceOption>? _byKey;
    /// <summary>
    /// The parameters the rows were last built from, boxed as a tuple and compared element by
    /// element, so a change to any of them rebuilds the rows.
    /// </summary>
    private object? _madeOf;

    /// <summary>
    /// where the popup hangs, given by the <see cref="HeaderChoice"/> it belongs to
    /// </summary>
    [Parameter, EditorRequired]
    public required PopupOrigin Origin { get; set; }

    /// <summary>the element the popup is opened from</summary>
    [Parameter]
    public ElementReference? Trigger { get; set; }

    /// <summary>the popup's heading, which is <see cref="HeaderChoice.Title"/> passed through</summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>what the popup offers</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<HeaderChoiceOption> Options { get; set; }

    /// <summary>the key of the option in force</summary>
    [Parameter]
    public string? Selected { get; set; }

    /// <summary>the label of the <b>none</b> choice; without it no such row is shown</summary>
    [Parameter]
    public string? NoneLabel { get; set; }

    /// <summary>
    /// raised with the picked key, or `null` for the <see cref="NoneLabel"/> choice
    /// </summary>
    [Parameter]
    public EventCallback<string?> SelectedChanged { get; set; }

    /// <summary>
    /// whether the list is only part of what exists; <see cref="PartialHint"/> is then shown above it
    /// </summary>
    [Parameter]
    public bool Partial { get; set; }

    /// <summary>
    /// the note above a <see cref="Partial"/> list
    /// </summary>
    [Parameter]
    public string? PartialHint { get; set; }

    /// <summary>
    /// the label of the manage line; the line is shown only when <see cref="OnManage"/> is given as well
    /// </summary>
    [Parameter]
    public string? ManageLabel { get; set; }

    /// <summary>
    /// raised when the manage line is chosen
    /// </summary>
    [Parameter]
    public EventCallback OnManage { get; set; }

    /// <summary>raised when the popup closes</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>a caller's own search; without it the popup searches <see cref="Options"/></summary>
    [Parameter]
    public Func<string, CancellationToken, Task<OptionSearchResult>>? Search { get; set; }

    [Inject]
    private IStringLocalizer<HeaderChoicePopup> Text { get; set; } = null!;

    [Inject]
    private TimeProvider Clock { get; set; } = null!;

    /// <summary>
    /// Made on first use. Answers come back through FoundAsync, and a failing search goes to
    /// DispatchExceptionAsync so the renderer's error handling sees it.
    /// </summary>
    private SpacedSearch Searches => _searches ??= new SpacedSearch(
        Clock,
        InvokeAsync,
        FoundAsync,
        DispatchExceptionAsync);
    private bool Searchable => Options.Count >= HeaderChoice.SearchFrom;
    private bool Manageable => ManageLabel is not null && OnManage.HasDelegate;

    public void Dispose() => _searches?.Dispose();

    protected override void OnParametersSet()
    {
        var made = (Options, Selected, NoneLabel, Partial, PartialHint, ManageLabel, Manageable);
        if (Equals(_madeOf, made))
        {
            return;
        }

        // This is true only on a later call whose list is not the one the key index was built
        // from. The first call has nothing to redo.
        var relisted = _madeOf is not null && !ReferenceEquals(_indexed, Options);
        _madeOf = made;
        if (!ReferenceEquals(_indexed, Options))
        {
            // The index belongs to a former list; ByKey rebuilds it from the current Options when
            // it is next needed.
            _byKey = null;
        }

        // A query that is running or answered is asked again at once against the new list. Until
        // the new answer comes, the old matches are mapped through the new list and any key it
        // lacks is dropped.
        if (relisted && (_found is not null || _searching) && _search.Trim() is { Length: > 0 } sought)
        {
            _searching = true;
            Searches.NowAsync(Search ?? SearchTheOptionsAsync, sought);
        }

        _cells = Made();
    }

    /// <summary>
    /// the popup's rows, rebuilt when the parameters or the search answer change
    /// </summary>
    private List<PopupCell> _cells = [];

    /// <summary>
    /// the text typed into the searchbox
    /// </summary>
    private string _search = string.Empty;
    private List<PopupCell> Made()
    {
        var searched = _found is { Text.Length: > 0 };
        var cells = new List<PopupCell>();
        if (Searchable)
        {
            cells.Add(new PopupSearch { Placeholder = Text["HeaderChoicePopup_Search"] });
        }

        if (Partial && PartialHint is not null)
        {
            cells.Add(new PopupNote { Text = PartialHint });
        }

        // Whether the Selected option is among the shown rows. If not, the none row is checked.
        var selectedShown = false;
        var shown = new List<PopupCell>();
        foreach (var option in Kept())
        {
            var selected = option.Key == Selected;
            selectedShown |= selected;
            shown.Add(new PopupLine
            {
                Key = OptionPrefix + option.Key, Value = option.Key, Label = option.Label,
                Checked = selected
            });
        }

        // While a search answer is shown, the none row is left out, and an empty answer gets the
        // not-found note in its place.
        if (NoneLabel is not null && !searched)
        {
            cells.Add(new PopupLine { Key = NoneLine, Label = NoneLabel, Checked = !selectedShown });
        }

        if (searched && shown.Count == 0)
        {
            cells.Add(new PopupNote { Text = Text["HeaderChoicePopup_NotFound"] });
        }

        cells.AddRange(shown);
        if (Manageable)
        {
            cells.Add(new PopupSeparator());
            cells.Add(new PopupLine { Key = ManageLine, Label = ManageLabel! });
        }

        return cells;
    }

    private IEnumerable<HeaderChoiceOption> Kept()
    {
        if (_found is not { Text.Length: > 0 } answers)
        {
            return Options;
        }

        var byKey = ByKey();

        // Matches keep the answer's order. A match whose value is no key in the current list is
        // dropped.
        return answers.Matches.Select(match => byKey.GetValueOrDefault(match.Value)).OfType<HeaderChoiceOption>();
    }

    /// <summary>
    /// the options by their key; of two options with the same key the first is kept
    /// </summary>
    private Dictionary<string, HeaderChoiceOption> ByKey()
    {
        if (_byKey is null)
        {
            _byKey = new Dictionary<string, HeaderChoiceOption>(Options.Count, StringComparer.Ordinal);
            foreach (var option in Options)
            {
                _byKey.TryAdd(option.Key, option);
            }

            _indexed = Options;
        }

        return _byKey;
    }

    private void Find(string typed)
    {
        // Kept untrimmed so the searchbox shows exactly what was typed; searches and answer checks
        // use the trimmed text.
        _search = typed;
        var sought = typed.Trim();
        // With fewer than SearchFrom options, or text that is blank after trimming, any running
        // search is stopped and the full list is shown.
        if (!Searchable || sought.Length == 0)
        {
            _searches?.Stop();
            _searching = false;
            _found = null;
            _cells = Made();

            return;
        }

        Ask(sought);
    }

    private void Ask(string sought)
    {
        _searching = true;
        Searches.Ask(Search ?? SearchTheOptionsAsync, sought);
    }

    private Task<OptionSearchResult> SearchTheOptionsAsync(string text, CancellationToken cancellationToken)
    {
        // Read now, at the moment of asking, so the background run keeps this list and culture.
        var options = Options;
        var culture = CultureInfo.CurrentCulture;

        return Task.Run(
            () => OptionSearch.Find(
                text,
                options.Select(option => new SearchedOption { Value = option.Key, Label = option.Label }),
                culture,
                cancellationToken),
            cancellationToken);
    }

    private Task FoundAsync(OptionSearchResult result)
    {
        _searching = false;
        // An answer to text no longer in the box is dropped: after typing ab then abc, a late
        // answer for ab is not shown.
        if (result.Text == _search.Trim())
        {
            _found = result;
            _cells = Made();
        }

        StateHasChanged();

        return Task.CompletedTask;
    }

    private Task ChooseAsync(string key)
    {
        // Row keys map back to values: none gives null, manage raises OnManage, and option:abc
        // gives abc.
        return key switch
        {
            NoneLine => SelectedChanged.InvokeAsync(null),
            ManageLine => OnManage.InvokeAsync(),
            _ => SelectedChanged.InvokeAsync(key[OptionPrefix.Length..])
        };
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Popup>(0);
        builder.AddComponentParameter(1, "Cells", _cells);
        builder.AddComponentParameter(2, "Label", Title);
        builder.AddComponentParameter(3, "Role", PopupRole.Listbox);
        builder.AddComponentParameter(4, "Width", "var(--space-popup-projects-width)");
        builder.AddComponentParameter(5, "Origin", Origin);
        builder.AddComponentParameter(6, "Trigger", Trigger);
        builder.AddComponentParameter(7, "Search", _search);
        builder.AddComponentParameter(8, "Busy", _searching);
        builder.AddComponentParameter(9, "SearchChanged", EventCallback.Factory.Create<string>(this, Find));
        builder.AddComponentParameter(10, "OnChoose", EventCallback.Factory.Create<string>(this, ChooseAsync));
        builder.AddComponentParameter(11, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.CloseComponent();
    }
}
