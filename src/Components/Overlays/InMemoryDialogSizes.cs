using System.Collections.Concurrent;

namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>
/// <inheritdoc cref="IDialogSizes"/>
/// Forgets the sizes when the page is left.
/// What a host asks for when it does not want to keep geometry
/// between visits.
/// </summary>
internal sealed class InMemoryDialogSizes : IDialogSizes
{
    /// <summary>
    /// Ordinal keys, so keys that differ only in case are kept as separate sizes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DialogSize> _sizes = new(StringComparer.Ordinal);

    public ValueTask<DialogSize?> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // An unknown key yields null rather than throwing.
        return ValueTask.FromResult(_sizes.GetValueOrDefault(key));
    }

    public ValueTask KeepAsync(string key, DialogSize size, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(size);

        _sizes[key] = size;

        return ValueTask.CompletedTask;
    }

    public ValueTask ForgetAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        // Forgetting a key that was never kept does nothing.
        _sizes.TryRemove(key, out _);

        return ValueTask.CompletedTask;
    }
}
