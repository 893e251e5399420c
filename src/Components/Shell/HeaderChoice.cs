using System.Globalization;
using System.Threading.Tasks;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Navigation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>
/// A dropdown in a header strip that picks one thing from a <em>named</em> set. It uses a
/// <see cref="HeaderDropdown"/> for the chooser and a <see cref="HeaderChoicePopup"/> under it for the list.
/// </summary>
/// <remarks>
/// <para>It owns no choice state. It is told what is on offer (<see cref="Options"/>) and what is in force
/// (<see cref="Selected"/>), and reports a pick through <see cref="SelectedChanged"/>. The value is `null`
/// for the <see cref="NoneLabel"/> choice.</para>
/// <para><see cref="Partial"/> together with <see cref="PartialHint"/> puts a note above the list.
/// <see cref="ManageLabel"/> together with <see cref="OnManage"/> adds a line at the bottom of the popup.
/// <see cref="Search"/> replaces the popup's own search over <see cref="Options"/>.</para>
/// </remarks>
public sealed class HeaderChoice : ComponentBase
{
    /// <summary>
    /// how many options a popup needs before it offers a searchbox
    /// </summary>
    public const int SearchFrom = 8;
    /// <summary>
    /// Shared by every instance; the atomic increment gives each chooser its own number even when
    /// several are built on different threads at once.
    /// </summary>
    private static int _choices;
    /// <summary>
    /// The element id of the mark, fixed for the chooser's life. The popup is placed beside the
    /// element with this id.
    /// </summary>
    private readonly string _id;
    private HeaderDropdown? _dropdown;

    /// <summary>the popup is showing below this mark</summary>
    private bool _open;

    /// <summary>
    /// the list and the <see cref="Selected"/> that <see cref="_inForce"/> was worked out from. Both are
    /// compared by reference, so <see cref="OnParametersSet"/> can tell whether either changed.
    /// </summary>
    private IReadOnlyList<HeaderChoiceOption>? _lookedIn;
    private string? _lookedFor;

    /// <summary>the pick in force, found among <see cref="Options"/>, or none</summary>
    private HeaderChoiceOption? _inForce;

    public HeaderChoice()
    {
        // Formatted with the invariant culture so the id never depends on the user's culture.
        _id = string.Create(CultureInfo.InvariantCulture, $"header-choice-{Interlocked.Increment(ref _choices)}");
    }

    /// <summary>the kind of thing this chooser picks, and the heading of its popup</summary>
    [Parameter, EditorRequired]
    public required string Title { get; set; }

    /// <summary>what the popup offers</summary>
    [Parameter, EditorRequired]
    public required IReadOnlyList<HeaderChoiceOption> Options { get; set; }

    /// <summary>the key of the option in force</summary>
    [Parameter]
    public string? Selected { get; set; }

    /// <summary>the label of the <b>none</b> choice, and what the mark names when nothing is in force; without it the popup offers no such choice</summary>
    [Parameter]
    public string? NoneLabel { get; set; }

    /// <summary>an image the mark shows</summary>
    [Parameter]
    public string? Icon { get; set; }

    /// <summary>raised with the picked key, or `null` for the <see cref="NoneLabel"/> choice</summary>
    [Parameter]
    public EventCallback<string?> SelectedChanged { get; set; }

    /// <summary>
    /// whether the list is only part of what exists; the popup then shows <see cref="PartialHint"/> above it
    /// </summary>
    [Parameter]
    public bool Partial { get; set; }

    /// <summary>
    /// the note above a <see cref="Partial"/> popup's list
    /// </summary>
    [Parameter]
    public string? PartialHint { get; set; }

    /// <summary>
    /// the label of a <b>manage</b> line at the bottom of the popup; the line appears only when
    /// <see cref="OnManage"/> is given as well
    /// </summary>
    [Parameter]
    public string? ManageLabel { get; set; }

    /// <summary>
    /// raised when the manage line is chosen
    /// </summary>
    [Parameter]
    public EventCallback OnManage { get; set; }

    /// <summary>
    /// a caller's own search. Without it the popup searches <see cref="Options"/> itself.
    /// </summary>
    [Parameter]
    public Func<string, CancellationToken, Task<OptionSearchResult>>? Search { get; set; }

    /// <summary>the name the mark shows: the option in force, else <see cref="NoneLabel"/></summary>
    private string Label => _inForce?.Label ?? NoneLabel ?? string.Empty;

    /// <summary>
    /// The option in force is looked up again only when the list reference or Selected changes. A
    /// list changed in place under the same reference is not looked at again, so a caller hands
    /// over a new list to have a change seen.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (ReferenceEquals(_lookedIn, Options) && string.Equals(_lookedFor, Selected, StringComparison.Ordinal))
        {
            return;
        }

        _lookedIn = Options;
        _lookedFor = Selected;
        _inForce = null;
        // No key means nothing is in force, and the mark falls back to NoneLabel, or to an empty
        // name.
        if (Selected is null)
        {
            return;
        }

        // The first option whose key equals Selected, compared ordinally, wins. A key that no
        // option has leaves nothing in force, so the mark shows NoneLabel.
        foreach (var option in Options)
        {
            if (option.Key == Selected)
            {
                _inForce = option;
                break;
            }
        }
    }

    private void Toggle()
    {
        if (_open)
        {
            Close();

            return;
        }

        _open = true;
    }

    private void Close() => _open = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<HeaderDropdown>(0);
        builder.AddComponentParameter(1, "Id", _id);
        builder.AddComponentParameter(2, "Label", Label);
        builder.AddComponentParameter(3, "Icon", Icon);
        builder.AddComponentParameter(4, "Expanded", _open);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create(this, Toggle));
        // The popup only renders once the mark has been clicked. That is after the first render,
        // and so after this capture has run.
        builder.AddComponentReferenceCapture(6, value => { _dropdown = (HeaderDropdown)value; });
        builder.CloseComponent();
        // The popup is in the tree only while open. Closing removes it, so Blazor disposes it, and
        // a reopened popup starts with an empty searchbox.
        if (_open)
        {
            builder.OpenComponent<HeaderChoicePopup>(7);
            builder.AddComponentParameter(8, "Title", Title);
            builder.AddComponentParameter(9, "Options", Options);
            builder.AddComponentParameter(10, "Selected", Selected);
            builder.AddComponentParameter(11, "SelectedChanged", EventCallback.Factory.Create<string?>(this, SelectedChanged));
            builder.AddComponentParameter(12, "NoneLabel", NoneLabel);
            builder.AddComponentParameter(13, "Partial", Partial);
            builder.AddComponentParameter(14, "PartialHint", PartialHint);
            builder.AddComponentParameter(15, "ManageLabel", ManageLabel);
            builder.AddComponentParameter(16, "OnManage", EventCallback.Factory.Create(this, OnManage));
            builder.AddComponentParameter(17, "Search", Search);
            builder.AddComponentParameter(18, "Origin", PopupOrigin.Beside(_id));
            builder.AddComponentParameter(19, "Trigger", _dropdown?.Element);
            builder.AddComponentParameter(20, "OnClose", EventCallback.Factory.Create(this, Close));
            builder.CloseComponent();
        }
    }
}
