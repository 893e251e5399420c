/*
 * An immutable record for one displayed tree row, holding its item, depth, parent key, open and
 * check state, and names. Equality is redefined to compare content: the item is reduced to its
 * drawn core by Drawn, and its cells and hint attributes are compared entry by entry by Same. The
 * hash uses only a few of the compared fields.
 */
using System.Collections.Generic;

namespace Jalronor.Sdk.Ui.Components.Trees;

public sealed record TreeRow()
{
    private static readonly IReadOnlyList<TreeItem> NoChildren = [];
    private readonly TreeItem item = null!;
    private readonly int level;
    private readonly string parentKey = null!;
    private readonly bool open;
    private readonly bool? check;
    private readonly bool canCheck;
    private readonly string name = null!;
    readonly string elementName = string.Empty;

    /////////////////////////////////////////////////////////////////////
    //////////////////////// P R O P E R T I E S ////////////////////////
    /////////////////////////////////////////////////////////////////////
    public required TreeItem Item { get => item; init { item = value; } }

    public required int Level { get => level; init { level = value; } }

    public required string ParentKey { get => parentKey; init { parentKey = value; } }

    public required bool Open { get => open; init { open = value; } }

    public required bool? Check { get => check; init { check = value; } }

    public required bool CanCheck { get => canCheck; init { canCheck = value; } }

    public required string Name { get => name; init { name = value; } }

    internal string ElementName { get => elementName; init { elementName = value; } }

    /////////////////////////////////////////////////////////////////////
    ////////////////////////// D E R I V E D ////////////////////////////
    /////////////////////////////////////////////////////////////////////
    public string Key => Item.Key;

    /// <summary>
    /// True when the item has a children list, even an empty one, and is not a placeholder.
    /// </summary>
    public bool Branch => Item is { Children: not null, Placeholder: false };

    /////////////////////////////////////////////////////////////////////
    /////////// E Q U A L I T Y   &   H A S H I N G /////////////////////
    /////////////////////////////////////////////////////////////////////
    public bool Equals(TreeRow? other)
    {
        // The reference check comes first so that identical rows skip the two item copies Drawn
        // makes.
        return other is not null
            && (ReferenceEquals(this, other)
            || Level == other.Level
                && Open == other.Open
                && Check == other.Check
                && CanCheck == other.CanCheck
                && ParentKey == other.ParentKey
                && Name == other.Name
                && ElementName == other.ElementName
                && Drawn(Item) == Drawn(other.Item)
                && Same(Item.Cells, other.Item.Cells)
                && Same(Item.HintAttributes, other.Item.HintAttributes));
    }

    /// <summary>
    /// Hashes only key, level, open and check, so rows that differ only in name or cells share a
    /// hash and Equals decides between them.
    /// </summary>
    public override int GetHashCode()
    {
        return System.HashCode.Combine(
            Item.Key, Level, Open, Check);
    }

    // The drawn core of one row, with children, cells and hint attributes left out.
    // Cells and hint attributes are compared above by content.
    static TreeItem Drawn(TreeItem item)
    {
        return item with
        {
            Children = item.Children is null ? null : NoChildren,
            Cells = null,
            HintAttributes = null
        };
    }

    // Equal by identity or by content.
    static bool Same<TValue>(IReadOnlyDictionary<string, TValue>? one, IReadOnlyDictionary<string, TValue>? other)
    {
        if (ReferenceEquals(one, other))
        {
            return true;
        }
        else if (one is null || other is null || one.Count != other.Count)
        {
            return false;
        }

        // The counts already match, so finding every key of one in other with an equal value
        // proves both hold the same entries; object.Equals treats two null values as equal.
        foreach (var (key, x) in one)
        {
            if (!other.TryGetValue(key, out var y) || !object.Equals(x, y))
            {
                return false;
            }
        }

        return true;
    }
}
