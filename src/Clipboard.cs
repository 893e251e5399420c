using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui;

/// <summary>Reads from and writes to the system clipboard, in the browser.</summary>
public sealed class Clipboard : IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/clipboard.js";

    private readonly IJSRuntime _scripts;
    private IJSObjectReference? _module;

    /// <summary>
    /// Creates a <see cref="Clipboard"/>.
    /// </summary>
    /// <param name="scripts">The script runner to drive the clipboard code, in the browser.</param>
    public Clipboard(IJSRuntime scripts)
    {
        ArgumentNullException.ThrowIfNull(scripts);

        _scripts = scripts;
    }

    /// <summary>Writes <paramref name="text"/> to the clipboard, replacing what it holds.</summary>
    /// <param name="text">The text to write out to the clipboard.</param>
    /// <param name="cancellationToken">Carries a notice the work was abandoned.</param>
    /// <returns><see langword="true"/> when the clipboard now holds the text; otherwise, <see langword="false"/>.</returns>
    public async Task<bool> WriteAsync(string text, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            _module ??= await _scripts.InvokeAsync<IJSObjectReference>("import", cancellationToken, TheModule);

            return await _module.InvokeAsync<bool>("writeText", cancellationToken, text);
        }
        catch (JSException)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await ScriptModules.LetGoAsync(_module);
        _module = null;
    }
}
