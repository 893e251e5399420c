/*
 * Renders one data row through TableRow.Write, either the item's template alone or a selection
 * checkbox cell followed by it. OnParametersSet compares every parameter with the snapshot from
 * the last pass and returns early when nothing differs. Otherwise it rebuilds only the parts that
 * depend on what changed: the attribute dictionary for id, tab index, first column and place, and
 * the class string for selected and disabled. ShouldRender reports that flag, and
 * OnAfterRenderAsync calls OnDrawn after the first render.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Tables;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>One data row of the table. It re-renders only when its parameters changed, so a parent's re-render does not reach it otherwise; the row's own cells come from its template.</summary>
internal sealed class DataTableRow<TItem> : ComponentBase
{
   /// <summary>
   /// False until the first parameter pass, which forces the first render and the first build of
   /// attributes and classes.
   /// </summary>
   private      Boolean                                _drawn;
   private      Boolean                                _changed;
   private      TItem                                  _item;
   private      String?                                _id;
   private      Boolean                                _selected;
   private      Boolean                                _selectable;
   private      String?                                _tabIndex;
   private      Boolean                                _disabled;
   private      RenderFragment<TItem>?                 _row;
   private      String?                                _boxLabel;
   private      String?                                _boxIndex;
   private      Int32?                                 _firstColumn;
   private      Int32                                  _place;
   private      Func<String, Task>?                    _onBox;
   /// <summary>
   /// Replaced with a new dictionary, not edited in place, whenever one of its inputs changes.
   /// </summary>
   private      Dictionary<String, Object?>?           _attributes;
   private      String                                 _classes                   = String.Empty;

   [Parameter, EditorRequired]
   public required TItem             Item { get; set; }

   [Parameter, EditorRequired]
   public required String            Id { get; set; }

   [Parameter, EditorRequired]
   public required RenderFragment<TItem> Row { get; set; }

   /// <summary>Whether the row is selected.</summary>
   [Parameter]
   public Boolean Selected { get; set; }

   [Parameter]
   public Boolean Selectable { get; set; }

   [Parameter]
   public String? TabIndex { get; set; }

   [Parameter]
   public Boolean Disabled { get; set; }

   /// <summary>The row's selection box label; the row shows a box only when it is set.</summary>
   [Parameter]
   public String? BoxLabel { get; set; }

   /// <summary>The grid column the row's selection box sits at.</summary>
   [Parameter]
   public String? BoxIndex { get; set; }

   /// <summary>Called with the row's id when its selection box is toggled.</summary>
   [Parameter]
   public Func<String, Task>? OnBox { get; set; }

   /// <summary>The index of the first column, written to the row as <c>data-first-column</c>.</summary>
   [Parameter]
   public Int32? FirstColumn { get; set; }

   /// <summary>The 0-based place the row sits at; the header is row 1, so a row's <c>aria-rowindex</c> is two past it.</summary>
   [Parameter, EditorRequired]
   public required Int32 Place { get; set; }

   /// <summary>Called once, after the row has first been rendered.</summary>
   [Parameter]
   public Func<Task>? OnDrawn { get; set; }

   /// <inheritdoc/>
   protected override Task OnAfterRenderAsync(Boolean firstRender)
      => firstRender && OnDrawn is { } drawn ? drawn() : Task.CompletedTask;

   /// <inheritdoc/>
   protected override void OnParametersSet()
   {
      // Row is compared with Equals, so a new delegate instance over the same method and target
      // counts as unchanged, unlike the reference check used for OnBox.
      _changed    = !_drawn
                 || !SameItem(Item, _item)
                 || Id          != _id
                 || Selected    != _selected
                 || Selectable  != _selectable
                 || TabIndex    != _tabIndex
                 || Disabled    != _disabled
                 || BoxLabel    != _boxLabel
                 || BoxIndex    != _boxIndex
                 || FirstColumn != _firstColumn
                 || Place       != _place
                 || !ReferenceEquals(OnBox, _onBox)
                 || !Equals(Row, _row);

      // When nothing changed, the snapshot already matches, so skipping the updates below loses
      // nothing.
      if (!_changed) return;

      if (!_drawn || Id != _id || TabIndex != _tabIndex || FirstColumn != _firstColumn || Place != _place)
      {
         // aria-rowindex is Place plus 2 because the header is row 1 and Place is 0-based, so
         // Place 0 gives "2" and Place 9 gives "11". Invariant culture keeps the digits from being
         // formatted for the current locale.
         _attributes = new Dictionary<String, Object?>(StringComparer.Ordinal)
         {
            ["id"]           = Id,
            ["aria-rowindex"] = (Place + 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
         };

         // tabindex and data-first-column are left out entirely, rather than written empty, when
         // their parameters are null.
         if (TabIndex is { } tabIndex)
            _attributes["tabindex"] = tabIndex;

         if (FirstColumn is { } first)
            _attributes["data-first-column"] = first.ToString(System.Globalization.CultureInfo.InvariantCulture);
      }

      // The class string depends only on Selected and Disabled, so it is recomputed only when one
      // of them changes.
      if (!_drawn || Selected != _selected || Disabled != _disabled)
         _classes = TableRow.ClassesOf(header: false, Selected, Disabled, "data-table-item");

      _drawn        = true;
      _item         = Item;
      _id           = Id;
      _selected     = Selected;
      _selectable   = Selectable;
      _tabIndex     = TabIndex;
      _disabled     = Disabled;
      _boxLabel     = BoxLabel;
      _boxIndex     = BoxIndex;
      _firstColumn  = FirstColumn;
      _place        = Place;
      _onBox        = OnBox;
      _row          = Row;
   }

   /// <inheritdoc/>
   protected override Boolean ShouldRender() => _changed;

   /// <inheritdoc/>
   protected override void BuildRenderTree(RenderTreeBuilder builder)
      => TableRow.Write
         (
            builder,
            _classes,
            Selectable ? Selected ? "true" : "false" : null,
            _attributes,
            BoxLabel is null ? Row(Item) : BoxAndCells
         );

   /// <summary>
   /// Value types are compared by value and reference types by identity. Changing a reference-type
   /// item's properties in place therefore does not by itself re-render the row, while passing a
   /// new instance does.
   /// </summary>
   private static Boolean SameItem(TItem item, TItem drawn)
      => typeof(TItem).IsValueType
         ?  EqualityComparer<TItem>.Default.Equals(item, drawn)
         :  ReferenceEquals(item, drawn);

   /// <summary>
   /// The box cell comes first, then the template's cells. The box's aria-colindex is taken as
   /// given from BoxIndex and omitted when BoxIndex is null.
   /// </summary>
   private void BoxAndCells(RenderTreeBuilder builder)
   {
      builder.OpenComponent<TableCell>(0);
      builder.AddComponentParameter(1, "Class", "data-table-box");

      if (BoxIndex is { } index)
         builder.AddAttribute(2, "aria-colindex", index);

      builder.AddComponentParameter(3, nameof(TableCell.ChildContent), (RenderFragment)Box);
      builder.CloseComponent();

      builder.AddContent(4, Row(Item));
   }

   private void Box(RenderTreeBuilder builder)
   {
      // Id and OnBox are copied when the checkbox renders. The change callback ignores the new
      // checked value and reports that id, so the selection change itself is left to OnBox's
      // handler, and a null OnBox yields a completed task.
      var id    = Id;
      var told  = OnBox;

      builder.OpenComponent<Checkbox>(0);
      builder.AddComponentParameter(1, nameof(Checkbox.Label), BoxLabel);
      builder.AddComponentParameter(2, nameof(Checkbox.LabelHidden), true);
      builder.AddComponentParameter(3, nameof(Checkbox.Cell), true);
      builder.AddComponentParameter(4, nameof(Checkbox.Unfocusable), true);
      // The box's checked state comes only from Selected, so it reflects a toggle once the parent
      // passes a new Selected.
      builder.AddComponentParameter(5, nameof(Checkbox.Checked), Selected);
      builder.AddComponentParameter(6, nameof(Checkbox.Disabled), Disabled);
      builder.AddComponentParameter(7, nameof(Checkbox.CheckedChanged), EventCallback.Factory.Create<Boolean>(this, ()
         => told?.Invoke(id) ?? Task.CompletedTask));
      builder.CloseComponent();
   }
}
