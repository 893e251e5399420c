using System.Collections;

namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>The model turned into everything that can be asked of it.</summary>
/// <remarks>
/// Every item of the model is kept as a node, whether it is shown or not, together with where its
/// descendants end. The rows are only the items under open branches. Tick counts are summed on the
/// way up, so whether a branch is ticked is a comparison of counts and not a walk of the branch.
/// </remarks>
public sealed class TreeRows : IReadOnlyList<TreeRow>
{
    private readonly TreeRow[] _rows;
    private readonly Dictionary<string, int> _rowAt;                    //Every row, by its key.
    private readonly Node[] _nodes;                                     //Every item the model holds, in model order.
    private readonly Dictionary<string, int> _nodeAt;                   //Every item's node, by its key.
    private readonly int[] _selectable;                                 //The selectable rows, by their place in the list.
    private readonly int[] _selectableAt;                               //Each row's place among them, or `-1` if it has none.
    private readonly int _held;                                         //How many selectable items are at the top of the model.

    private TreeRows(Layout layout)
    {
        Expanded = layout.Expanded;
        Checked = layout.Checked;
        Columns = layout.Columns;
        _rows = [..layout.Rows];
        _nodes = [..layout.Nodes];
        _held = layout.Held;
        _rowAt = new(_rows.Length, StringComparer.Ordinal);
        _nodeAt = new(_nodes.Length, StringComparer.Ordinal);
        for(var i = 0; i < _nodes.Length; i++)
            _nodeAt[_nodes[i].Item.Key] = i;

        //A row whose item asks for a separator gets a separator line above its own line.
        var selectable = new List<int>(_rows.Length);
        var lines = new List<TreeLine>(_rows.Length);
        _selectableAt = new int[_rows.Length];
        for(var i = 0; i < _rows.Length; i++)
        {
            var row = _rows[i];
            _rowAt[row.Key] = i;
            // Placeholders get -1 so that Step treats a key pointing at one as though nothing were
            // selected.
            _selectableAt[i] = row.Item.Placeholder ? -1 : selectable.Count;
            if(!row.Item.Placeholder) selectable.Add(i);
            if(row.Item.SeparatorBefore) lines.Add(new(i, true));
            lines.Add(new(i, false));
        }
        _selectable = [..selectable];
        Lines = [..lines];

        //And where each row is among the lines.
        LineOf = new int[_rows.Length];
        for(var i = 0; i < Lines.Length; i++)
            if(!Lines[i].Separator) LineOf[Lines[i].Row] = i;
    }

    /// <summary>Which branches are shown open.</summary>
    public IReadOnlySet<string> Expanded { get; }
    /// <summary>What is ticked.</summary>
    public IReadOnlySet<string>? Checked { get; }
    /// <summary>The columns rows are under.</summary>
    public IReadOnlyList<TreeColumn> Columns { get; }
    /// <inheritdoc/>
    public int Count => _rows.Length;

    /// <summary>The rows, and the lines between them where a boundary needs one drawn.</summary>
    /// <remarks>
    /// A separator is drawn *above* the row it opens, as a line of its own that keeps the index of
    /// that row.
    /// </remarks>
    internal TreeLine[] Lines { get; }
    /// <summary>Where each row is among the lines.</summary>
    internal int[] LineOf { get; }

    /// <summary>Where a look at the top of the tree begins, or `null` if there is nothing to look.</summary>
    internal TreeRow? First => _selectable.Length == 0 ? null : _rows[_selectable[0]];

    /// <summary>Where a look at the bottom of the tree begins, or `null` if there is nothing to look.</summary>
    internal TreeRow? Last => _selectable.Length == 0 ? null : _rows[_selectable[^1]];

    /// <summary>Empty rows, for a tree with nothing in it.</summary>
    public static TreeRows Empty { get; } = Of([], null, null);

    /// <summary>The model turned into rows under the state it is now in.</summary>
    /// <param name="items">What is shown.</param>
    /// <param name="expanded">Which branches are shown open.</param>
    /// <param name="checkedKeys">What is ticked.</param>
    /// <param name="columns">The columns rows are under.</param>
    public static TreeRows Of(IReadOnlyList<TreeItem> items, IReadOnlySet<string>? expanded = null,
                              IReadOnlySet<string>? checkedKeys = null, IReadOnlyList<TreeColumn>? columns = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        var layout = new Layout
            {
                Expanded = expanded ?? new HashSet<string>(StringComparer.Ordinal),
                Checked = checkedKeys,
                Columns = columns ?? [],
            };
        // The top level always starts shown, checkable and not excluded; level 1 is the top, and
        // the parent index -1 marks "no parent", which Find and BranchesBeside read as the top of
        // the model.
        layout.Held = layout.Add(items, 1, -1, null, shown: true, unchecks: false, excluded: false).Held;
        return new(layout);
    }

    /// <summary>Where a row is now, or `-1` if there is no row for the key.</summary>
    public int IndexOf(string key) => _rowAt.TryGetValue(key, out var index) ? index : -1;

    ///<inheritdoc/>
    public IEnumerator<TreeRow> GetEnumerator() => ((IEnumerable<TreeRow>)_rows).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    ///<inheritdoc/>
    public TreeRow this[int index] => _rows[index];

    /// <summary>The row a key is a row for.</summary>
    /// <remarks>
    /// The keyboard points at a row by the key of it, and what is to be done with a key has to
    /// be done with the row that key is a row for, which may be fewer rows than the model saw.
    /// </remarks>
    internal TreeRow? RowOf(string? key) => key is not null && _rowAt.TryGetValue(key, out var index) ? _rows[index] : null;

    /// <summary>A selectable row by steps through the ones there are.</summary>
    /// <remarks>
    /// The selectable rows are kept in a list of their own, so the next one is a move within it
    /// rather than a hunt: one in the direction the key asks, the first when nothing is
    /// selected, and the row it has when there is none left that way, which is the keyboard's
    /// answer about that. `null` when there are no selectable rows at all.
    /// </remarks>
    internal TreeRow? Step(string? key, int by)
    {
        if(_selectable.Length == 0) return null;
        var at = key is not null && _rowAt.TryGetValue(key, out var row) ? _selectableAt[row] : -1;
        // With no current key, or one that is not selectable, the first selectable row is
        // returned; otherwise the move is clamped, so stepping past either end stays on the end
        // row.
        return _rows[_selectable[at < 0 ? 0 : Math.Clamp(at + by, 0, _selectable.Length - 1)]];
    }

    /// <summary>The item a key is for, and the item that holds it.</summary>
    /// <remarks>
    /// `null` for a key the model does not hold; the parent is `null` for a key at the top of the model.
    /// </remarks>
    internal Spot? Find(string key) => _nodeAt.TryGetValue(key, out var at) ? new(_nodes[at].Item, _nodes[at].Parent < 0 ? null : _nodes[_nodes[at].Parent].Item) : null;

    /// <summary>The row of a branch's own shown continuation, or `null`.</summary>
    /// <remarks>
    /// One level down and something shown under the row – the way a keyboard steps in. A
    /// continuation is allowed to be absent: not the rows of a closed branch, not a placeholder.
    /// </remarks>
    internal TreeRow? FirstChildOf(string key)
    {
        if(!_rowAt.TryGetValue(key, out var at)) return null;
        // Rows after this one with a deeper level are its shown descendants; the first shallower
        // or equal row ends the search.
        for(var i = at + 1; i < _rows.Length && _rows[i].Level > _rows[at].Level; i++)
        {
            var row = _rows[i];
            // Only a direct child counts, matched by ParentKey, so a deeper grandchild is never
            // taken as the first child.
            if(row?.Item is { Placeholder: false } && row.ParentKey == key) return row;
        }
        return null;
    }

    /// <summary>Whether a branch holds a key somewhere below it, whether or not it is shown.</summary>
    internal bool Holds(string branch, string key)
    {
        return _nodeAt.TryGetValue(branch, out var at) && _nodeAt.TryGetValue(key, out var within)
            && within > at && within < _nodes[at].End;
    }

    /// <summary>How many selectable items a branch holds directly, or the top of the model does for `null`.</summary>
    internal int HeldBy(string? parent) => parent is null ? _held : _nodeAt.TryGetValue(parent, out var at) ? _nodes[at].Held : 0;

    /// <summary>Where a key is among the selectable items of its own list, or `-1` for one with none.</summary>
    internal int PlaceOf(string key) => _nodeAt.TryGetValue(key, out var at) ? _nodes[at].Place : -1;

    /// <summary>The keys of the checkable leaves under a key, the key's own included.</summary>
    /// <remarks>Under a leaf this is just that leaf; under a branch it is what the branch holds, in model order.</remarks>
    internal IEnumerable<string> LeavesOf(string key)
    {
        if(!_nodeAt.TryGetValue(key, out var start)) yield break;
        // The range starts at the key itself, so for a leaf only that leaf can be yielded.
        for(var at = start; at < _nodes[start].End; at++)
            if(_nodes[at] is { Leaf: true, Unchecks: false, Excluded: false } node) yield return node.Item.Key;
    }

    /// <summary>The branches under a branch's parent, the branch's own included.</summary>
    internal IEnumerable<string> BranchesBeside(string key)
    {
        if(!_nodeAt.TryGetValue(key, out var node)) yield break;
        var parent = _nodes[node].Parent;
        // Stepping by End jumps over each sibling's whole subtree, so only the direct children of
        // the parent are visited.
        for(var at = parent < 0 ? 0 : parent + 1; at < (parent < 0 ? _nodes.Length : _nodes[parent].End); at = _nodes[at].End)
            if(_nodes[at].Item is { Children: not null, Placeholder: false } item) yield return item.Key;
    }

    /// <summary>What one branch holds, once.</summary>
    /// <param name="All">How many leaves it holds.</param>
    /// <param name="AllChecked">How many of those are ticked.</param>
    /// <param name="Checkable">How many leaves it holds that can be ticked.</param>
    /// <param name="CheckableChecked">How many of those are ticked.</param>
    private readonly record struct Leaves(int All, int AllChecked, int Checkable, int CheckableChecked)
    {
        /// <summary>And the rest.</summary>
        public Leaves Plus(Leaves other) => new(All + other.All, AllChecked + other.AllChecked, Checkable + other.Checkable, CheckableChecked + other.CheckableChecked);

        /// <param name="cannot">Whether the rows under the branch cannot be checked at all.</param>
        public Leaves CheckableUnless(bool cannot)
        {
            if(!cannot) return this;
            return this with { Checkable = 0, CheckableChecked = 0 };
        }
    }

    /// <summary>An item of the model and the item that holds it.</summary>
    internal sealed record Spot(TreeItem Item, TreeItem? Parent);

    /// <summary>What one continuation of a branch is and what lies under it.</summary>
    private sealed record Node(TreeItem Item, int Parent, int Place, bool Leaf, bool Unchecks, bool Excluded)
    {
        /// <summary>Where in the nodes this continuation's own descendants end.</summary>
        public int End { get; set; }
        /// <summary>How many selectable items this continuation holds directly.</summary>
        public int Held { get; set; }
    }

    /// <summary>The state of one listing.</summary>
    private sealed class Layout
    {
        public required IReadOnlySet<string> Expanded { get; init; }
        public required IReadOnlySet<string>? Checked { get; init; }
        public required IReadOnlyList<TreeColumn> Columns { get; init; }
        public List<TreeRow> Rows { get; } = [];
        public List<Node> Nodes { get; } = [];
        public int Held { get; set; }

        /// <summary>Visits a list of continuations for whoever they are under.</summary>
        /// <remarks>
        /// The ticked halves are given out as numbers rather than an item each, so that "every
        /// branch of a tree ticked" is a comparison and not a pass over the whole of it for
        /// each branch – which would be how many rows the tree holds, squared.
        /// </remarks>
        public (int Held, TreeRows.Leaves Leaves) Add(IReadOnlyList<TreeItem> items, int level, int parent, string? parentRow,
                                                      bool shown, bool unchecks, bool excluded)
        {
            var place = 0;
            var leaves = new Leaves();
            foreach(var item in items)
            {
                var placeholder = item.Placeholder;
                var uncheckable = unchecks || item.Uncheckable;         //Under an uncheckable item nothing can be ticked.
                var node = new Node(item, parent, placeholder ? -1 : place, item.Children is null, uncheckable, excluded || placeholder);
                var at = Nodes.Count;
                Nodes.Add(node);

                //Placeholders take no place among the selectable items.
                if(!placeholder) place++;

                var open = item?.Children is not null && !item.Placeholder && Expanded.Contains(item.Key);
                var index = Rows.Count;
                // A slot is reserved before the children are added so the parent's row comes
                // before its descendants; it is filled once the subtree's counts are known.
                if(shown) Rows.Add(null!);

                //The halves are counted whether or not the block under them is shown.
                Leaves own;
                if(item?.Children is { } children)
                {
                    // Children are walked even under a closed branch so their nodes and counts
                    // exist; only their rows are left out, because shown is passed on as false.
                    var (below, under) = Add(children, level + 1, at, item!.Key, shown && open, uncheckable, node.Excluded);
                    node.Held = below;
                    // A placeholder contributes nothing to its parent's counts, and an uncheckable
                    // branch keeps its leaves in All but zeroes its checkable counts.
                    own = placeholder ? new() : under.CheckableUnless(item.Uncheckable);
                }
                else
                {
                    var ticked = Checked?.Contains(item!.Key) ?? false;
                    // A leaf counts as one: for example a ticked, checkable leaf is (1, 1, 1, 1)
                    // and an unticked, uncheckable one is (1, 0, 0, 0).
                    own = placeholder ? new() : new(1, ticked ? 1 : 0, item.Uncheckable ? 0 : 1, !item.Uncheckable && ticked ? 1 : 0);
                }

                //Where the subtree ends is known only now that everything under it has been added.
                node.End = Nodes.Count;
                leaves = leaves.Plus(own);
                if(shown) Rows[index] = RowOf(item!, level, parentRow, open, own, uncheckable);
            }
            return (place, leaves);
        }

        /// <summary>One continuation as a row.</summary>
        private TreeRow RowOf(TreeItem item, int level, string? parent, bool open, Leaves leaves, bool unchecks)
        {
            //Under an uncheckable item every leaf is counted, since none of them can be ticked on its own.
            var (total, ticked) = unchecks ? (leaves.All, leaves.AllChecked) : (leaves.Checkable, leaves.CheckableChecked);

            bool? check;
            if(Checked is not null)
                check = item.Children is null ? Checked.Contains(item.Key) : ticked == 0 ? false : ticked == total ? true : null;
            else check = false;

            return new()
            {
                Item = item,
                Level = level,
                ParentKey = parent,
                Open = open,
                Check = check,
                CanCheck = !item.Placeholder && !unchecks && (item.Children is null || leaves.Checkable > 0),
                Name = NameOf(item),
                ElementName = ElementName.Of(item.Key),
            };
        }

        /// <summary>A row's name as one piece of text.</summary>
        /// <remarks>
        /// The label first, then the columns' cells in column order. A column's cell is allowed not to
        /// have one at all, so an empty one is dropped rather than joined as a gap between separators.
        /// </remarks>
        private string? NameOf(TreeItem item)
        {
            if(Columns.Count == 0) return null;
            // For example, the label "Audio" with cells "eng" and "" becomes "Audio, eng"; without
            // columns the name is null.
            return string.Join(", ", Columns.Select(column => item.Cells?.GetValueOrDefault(column.Key)?.Text).Where(text => !string.IsNullOrEmpty(text)).Prepend(item.Label));
        }
    }
}
