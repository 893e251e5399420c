using System.Diagnostics.CodeAnalysis;

namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>
/// The rows a <see cref="Table{TItem}"/> has on screen, with the order they have there and the key
/// each one is told by.
/// </summary>
/// <remarks>
/// <para>
/// The key each item is known by, the index it is at, and the name it is known to any binding by
/// are worked out once, here, instead of for every binding. Two of the items having one key is not
/// a question for a list to settle, so <see cref="Of"/> refuses it.
/// </para>
/// </remarks>
public sealed class TableRows<TItem> : IReadOnlyList<TItem>
{
    readonly TItem[] _items;
    readonly string[] _keys;
    readonly string[] _names;
    readonly Dictionary<string, int> _keyAt;
    readonly Dictionary<string, int> _nameAt;

    /// <summary>
    /// The keys, names and lookups are shared with the rows laid out before rather than copied, so
    /// the new items must be the same rows in the same places.
    /// </summary>
    TableRows(TItem[] items, TableRows<TItem> laid)
    {
        _items = items;
        Key = laid.Key;
        _keys = laid._keys;
        _names = laid._names;
        _keyAt = laid._keyAt;
        _nameAt = laid._nameAt;
        Places = laid.Places;
    }

    TableRows(TItem[] items, Func<TItem, string> key)
    {
        _items = items;
        Key = key;
        _keys = new string[items.Length];
        _names = new string[items.Length];
        _keyAt = new(items.Length, StringComparer.Ordinal);
        _nameAt = new(items.Length, StringComparer.Ordinal);
        Places = new int[items.Length];

        for (var i = 0; i < items.Length; i++)
        {
            var given = key(items[i]);

            // Two of them with one key is refused rather than one of them silently taking the
            // other's place.
            if (_keyAt.TryAdd(given, i) is false)
            {
                throw new ArgumentException($"Two items of the rows have the key '{given}'.", nameof(key));
            }

            _keys[i] = given;

            // Names are not checked for clashes: two keys whose names come out alike leave _nameAt
            // with the later place.
            _names[i] = ElementName.Of(given);
            _nameAt[_names[i]] = i;

            Places[i] = i;
        }
    }

    /// <summary>
    /// Tells one of the <c>items</c> apart from the others.
    /// </summary>
    public Func<TItem, string> Key { get; }

    /// <summary>No rows at all.</summary>
    public static TableRows<TItem> Empty { get; } = new([], _ => string.Empty);

    /// <param name="items">The rows, in the order they are on screen; copied as they stand.</param>
    /// <param name="key">The key each one is known by, read once.</param>
    /// <exception cref="ArgumentException">Two of the <c>items</c> have one key.</exception>
    public static TableRows<TItem> Of(IEnumerable<TItem> items, Func<TItem, string> key)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(key);

        // The items are copied into an array once, so a lazy sequence is run only once and later
        // changes to the source do not reach these rows.
        return new([ .. items ], key);
    }

    /// <summary>
    /// The key the item at <c>index</c> is known by.
    /// </summary>
    public string KeyAt(int index) => _keys[index];

    /// <summary>
    /// The key the <c>item</c> is known by.
    /// </summary>
    /// <remarks>
    /// For a caller of the table rather than a binding of it, which has the row's <see
    /// cref="TableRowMenu{TItem}.Place"/> to work from instead.
    /// </remarks>
    public string KeyOf(TItem item) => Key(item);

    /// <summary>
    /// The place of the item known by <c>key</c> among these ones, or <c>-1</c> when none of them is.
    /// </summary>
    public int IndexOf(string key) => _keyAt.TryGetValue(key, out var index) ? index : -1;

    public int Count => _items.Length;
    /// <summary>
    /// An index out of range throws from the array, as it does for KeyAt and NameAt.
    /// </summary>
    public TItem this[int index] => _items[index];

    /// <summary>
    /// The place of each row, in the order they were handed over.
    /// </summary>
    internal int[] Places { get; }

    public IEnumerator<TItem> GetEnumerator() => ((IReadOnlyList<TItem>)_items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// These rows over the <c>items</c> given in their place, keeping the keys and names worked out
    /// for these.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The <c>items</c> are of a different count than the ones the keys were worked out over.
    /// </exception>
    internal TableRows<TItem> Replaced(TItem[] items)
    {
        // Only the count is checked; items that are not those rows in that order still take the
        // keys worked out for the old ones.
        if (items.Length != _items.Length)
        {
            throw new ArgumentException(
                $"The rows hold {_items.Length} items, and {items.Length} were given in their place.", nameof(items));
        }

        return new(items, this);
    }

    /// <summary>
    /// The name the item at <c>index</c> is known to any binding of the table by.
    /// </summary>
    internal string NameAt(int index) => _names[index];

    /// <summary>
    /// The place of the item whose name is <c>name</c> among these ones, or <c>-1</c> when none of
    /// them has it.
    /// </summary>
    internal int IndexOfName(string name) => _nameAt.TryGetValue(name, out var index) ? index : -1;
}
