/*
 * Renders a data table's header row as a TableRow whose cells are an optional select-all checkbox
 * followed by one cell per column. OnParametersSet records every input that affects output in
 * private fields and sets _changed when any differs from the last pass, and ShouldRender returns
 * that flag, so a parent re-render with unchanged inputs skips this header. Cells chooses, for
 * each column, between a SortableHeader and a plain TableCell, and wraps each one in a cascading
 * column place when FirstPlace is set. Menu and resize callbacks are bound to the column's
 * KeyOrLabel at render time.
 */
using Jalronor.Sdk.Ui.Components.Overlays;
using Microsoft.AspNetCore.Components.Rendering;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Jalronor.Sdk.Ui.Primitives.Tables;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>The table's header band.</summary>
internal sealed class DataTableHeader : ComponentBase
{
   /// <summary>
   /// False until the first OnParametersSet, so the first pass always counts as changed and
   /// renders.
   /// </summary>
   private      Boolean                     _drawn;
   private      Boolean                     _changed;
   /// <summary>
   /// Columns and Sort are compared by reference, so passing the same list instance after editing
   /// it in place does not count as a change.
   /// </summary>
   private      IReadOnlyList<DataColumn>   _columns;
   private      Boolean                     _disabled;
   private      TableSort?                  _sort;
   private      String?                     _widths;
   /// <summary>
   /// Only whether menus and resizing are on is stored, not the delegates, so replacing one
   /// non-null OnMenu or OnResize with another does not by itself cause a re-render.
   /// </summary>
   private      Boolean                     _menus;
   private      Boolean                     _resizes;
   private      Int32?                      _firstPlace;
   private      String?                     _boxLabel;
   private      Boolean?                    _allSelected;
   private      Boolean                     _boxDisabled;
   private      Func<Boolean, Task>?        _onBox;

   [Parameter, EditorRequired]
   public required IReadOnlyList<DataColumn> Columns { get; set; }

   /// <summary>The table's disabled state, passed on to the header row.</summary>
   [Parameter]
   public Boolean Disabled { get; set; }

   /// <summary>The table's sort; while it is set, sortable columns get a sortable header.</summary>
   [Parameter]
   public TableSort? Sort { get; set; }

   /// <summary>Raised when a sortable header changes <see cref="Sort"/>.</summary>
   [Parameter]
   public EventCallback<TableSort> SortChanged { get; set; }

   /// <summary>Called with a column's key and the point its menu opens at.</summary>
   [Parameter]
   public Func<String, PopupOrigin, Task>? OnMenu { get; set; }

   /// <summary>The widths the table shows columns at, if it resizes them.</summary>
   [Parameter]
   public TableColumns? Layout { get; set; }

   /// <summary>A token of the columns' widths; a change of it re-renders the header.</summary>
   [Parameter]
   public String? Widths { get; set; }

   /// <summary>Called with a column's key and its new width; what the key is and what it means are the table's.</summary>
   [Parameter]
   public Func<String, Int32, Task>? OnResize { get; set; }

   /// <summary>The column index the first column is placed at; later columns follow it in their local order.</summary>
   [Parameter]
   public Int32? FirstPlace { get; set; }

   /// <summary>The select-all box's label; the box is shown only when it is set.</summary>
   [Parameter]
   public String? BoxLabel { get; set; }

   /// <summary>Whether all rows are selected; <see langword="null"/> when only some are.</summary>
   [Parameter]
   public Boolean? AllSelected { get; set; }

   /// <summary>The select-all box's disabled state.</summary>
   [Parameter]
   public Boolean BoxDisabled { get; set; }

   /// <summary>Called with the flag the select-all box is being set to.</summary>
   [Parameter]
   public Func<Boolean, Task>? OnBox { get; set; }

   /// <inheritdoc/>
   protected override void OnParametersSet()
   {
      var menus   = OnMenu   is not null;
      // Resizing is on only when both OnResize and Layout are given, and Cell relies on this to
      // dereference Layout and OnResize without null checks.
      var resizes = OnResize is not null && Layout is not null;

      // Layout itself is not compared here, so changes in column widths are detected through the
      // Widths token.
      _changed    = !_drawn
                 || !ReferenceEquals(Columns, _columns)
                 || Disabled    != _disabled
                 || !ReferenceEquals(Sort, _sort)
                 || Widths      != _widths
                 || menus       != _menus
                 || resizes     != _resizes
                 || FirstPlace  != _firstPlace
                 || BoxLabel    != _boxLabel
                 || AllSelected != _allSelected
                 || BoxDisabled != _boxDisabled
                 || !ReferenceEquals(OnBox, _onBox);

      // The snapshot is taken on every call, changed or not, so the next comparison is always
      // against the parameters last seen.
      _firstPlace   = FirstPlace;
      _boxLabel     = BoxLabel;
      _allSelected  = AllSelected;
      _boxDisabled  = BoxDisabled;
      _onBox        = OnBox;
      _drawn        = true;
      _columns      = Columns;
      _disabled     = Disabled;
      _sort         = Sort;
      _widths       = Widths;
      _menus        = menus;
      _resizes      = resizes;
   }

   /// <inheritdoc/>
   protected override Boolean ShouldRender() => _changed;

   /// <inheritdoc/>
   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<TableRow>(0);
      builder.AddComponentParameter(1, nameof(TableRow.Header), true);
      builder.AddComponentParameter(2, nameof(TableRow.Disabled), Disabled);
      // The header is always row 1 for aria-rowindex, and DataTableRow numbers its data rows from
      // 2.
      builder.AddAttribute(3, "aria-rowindex", "1");
      builder.AddComponentParameter(4, nameof(TableRow.ChildContent), (RenderFragment)Cells);
      builder.CloseComponent();
   }

   /// <summary>
   /// SetKey applies to the frame opened just before it, so callers invoke this right after opening
   /// a column's outermost frame. A column with a null Key stays unkeyed and is matched by
   /// position.
   /// </summary>
   private static void KeyBy(RenderTreeBuilder builder, DataColumn column)
   {
      if (column.Key is { } key)
         builder.SetKey(key);
   }

   private void Cells(RenderTreeBuilder builder)
   {
      if (BoxLabel is not null)
      {
         // The region gives Box its own sequence-number space, so its sequence numbers starting at
         // 0 do not collide with the 20 to 24 used by the column loop in the same builder.
         builder.OpenRegion(30);
         Box(builder);
         builder.CloseRegion();
      }

      Int32 first;

      // Without FirstPlace, each cell is emitted directly and carries its own key.
      if (FirstPlace is { } place)
         first = place;
      else
      {
         foreach (var column in Columns)
            Cell(builder, column, keyed: true);

         return;
      }

      // With FirstPlace, each column is wrapped in a cascading value holding its place, which is
      // first plus the local index. For FirstPlace 2 and three columns, the places are 2, 3 and 4.
      for (var index = 0; index < Columns.Count; index++)
      {
         var column = Columns[index];

         builder.OpenComponent<CascadingValue<Int32>>(20);
         // The key goes on the wrapper, because it is the outermost frame for the column, which is
         // why the inner Cell call passes keyed: false.
         KeyBy(builder, column);
         builder.AddComponentParameter(21, nameof(CascadingValue<>.Name), TableCell.PlaceOfTheColumn);
         builder.AddComponentParameter(22, nameof(CascadingValue<>.Value), first + index);
         // IsFixed tells Blazor the value will not change for this CascadingValue instance, so
         // descendants do not subscribe to updates of it.
         builder.AddComponentParameter(23, nameof(CascadingValue<>.IsFixed), true);
         builder.AddComponentParameter(24, nameof(CascadingValue<>.ChildContent), (RenderFragment)(cell => Cell(cell, column, keyed: false)));
         builder.CloseComponent();
      }
   }

   private void Box(RenderTreeBuilder builder)
   {
      builder.OpenComponent<TableCell>(0);
      builder.AddComponentParameter(1, nameof(TableCell.Class), "data-table-box");
   
      // The box gets aria-colindex 1 only when columns are placed, because only then do the
      // columns carry their own indexes.
      if (FirstPlace is not null)
         builder.AddAttribute(2, "aria-colindex", "1");

      builder.AddComponentParameter(3, nameof(TableCell.ChildContent), (RenderFragment)(cell =>
      {
         // OnBox is read when the cell content renders, and the callback passes the new flag to
         // that captured delegate. A null OnBox yields a completed task.
         var told = OnBox;

         cell.OpenComponent<Checkbox>(0);
         cell.AddComponentParameter(1, nameof(Checkbox.Label), BoxLabel);
         cell.AddComponentParameter(2, nameof(Checkbox.LabelHidden), true);
         cell.AddComponentParameter(3, nameof(Checkbox.Cell), true);
         // A null AllSelected shows as unchecked and indeterminate, while true and false show as
         // checked and unchecked.
         cell.AddComponentParameter(4, nameof(Checkbox.Checked), AllSelected ?? false);
         cell.AddComponentParameter(5, nameof(Checkbox.Indeterminate), AllSelected is null);
         cell.AddComponentParameter(6, nameof(Checkbox.Disabled), BoxDisabled);
         cell.AddComponentParameter(7, nameof(Checkbox.CheckedChanged), EventCallback.Factory.Create<Boolean>(this, all
            => told?.Invoke(all) ?? Task.CompletedTask));
         cell.CloseComponent();
      }));
      builder.CloseComponent();
   }

   private void Cell(RenderTreeBuilder builder, DataColumn column, Boolean keyed)
   {
      // KeyOrLabel is the identifier handed to OnMenu and OnResize and written as data-column.
      var key   =  column.KeyOrLabel;
      // Width is non-null only while resizing is on, and it also decides below whether a resize
      // callback is wired.
      var width =  _resizes
                ?  Layout!.WidthOf(key)
                :  null;

      // A SortableHeader is used only when the table has a sort and the column is sortable with no
      // custom Header template. Every other column gets a plain TableCell.
      if (Sort is { } sort and not null && column is { Sortable: true, Header: null })
      {
         // The two branches use separate sequence ranges, 0 to 7 and 10 to 15, so when a column
         // switches branch the diff replaces the component instead of matching it.
         builder.OpenComponent<SortableHeader>(0);

         if (keyed)
            KeyBy(builder, column);

         builder.AddComponentParameter(1, nameof(SortableHeader.Column), key);
         builder.AddComponentParameter(2, nameof(SortableHeader.Label),  column.Label);
         builder.AddComponentParameter(3, nameof(SortableHeader.Sort),   sort);
         builder.AddComponentParameter(4, nameof(SortableHeader.SortChanged), SortChanged);

         if (OnMenu is { } menu)
            builder.AddComponentParameter(5, nameof(SortableHeader.OnMenu), EventCallback.Factory.Create<PopupOrigin>
            (
               this,
               origin => menu(key, origin)
            ));

         builder.AddComponentParameter(6, nameof(SortableHeader.Width), width);

         if (width is not null)
            builder.AddComponentParameter(7, nameof(SortableHeader.OnResize), EventCallback.Factory.Create<Int32>
            (
               this,
               resized => OnResize!(key, resized)
            ));

         builder.CloseComponent();

         return;
      }

      builder.OpenComponent<TableCell>(10);

      if (keyed)
         KeyBy(builder, column);

      builder.AddAttribute(11, "data-column", key);
      builder.AddComponentParameter(12, nameof(TableCell.Width),    width);

      if (width is not null)
      {
         // The label and the resize callback are supplied together, and only for resizable cells.
         builder.AddComponentParameter(13, nameof(TableCell.Column),   column.Label);
         builder.AddComponentParameter(14, nameof(TableCell.OnResize), EventCallback.Factory.Create<Int32>
         (
            this,
            resized => OnResize!(key, resized)
         ));
      }

      // A custom Header template replaces the plain label text.
      builder.AddComponentParameter(15, nameof(TableCell.ChildContent), column.Header ?? (RenderFragment)(cell => cell.AddContent(0, column.Label)));
      builder.CloseComponent();
   }
}
