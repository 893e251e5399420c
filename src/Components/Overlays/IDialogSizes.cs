namespace Jalronor.Sdk.Ui.Components.Overlays;

/// <summary>Where the size a <see cref="Dialog"/> is given by hand is kept between showings, by the dialog's key.</summary>
public interface IDialogSizes
{
    /// <summary>The size kept under the key, or <see langword="null"/> when none is.</summary>
    ValueTask<DialogSize?> ReadAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Keeps the size under the key.</summary>
    ValueTask KeepAsync(string key, DialogSize size, CancellationToken cancellationToken = default);

    /// <summary>Forgets the size kept under the key.</summary>
    ValueTask ForgetAsync(string key, CancellationToken cancellationToken = default);
}
