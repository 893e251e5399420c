using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Components.Shell;

/// <summary>arrow-key navigation across a row of controls the document tab order does not already cover</summary>
/// <remarks>
/// <para>
/// <c>Roving.js</c> puts a single <c>tabindex = 0</c> across the row and keeps every other control at <c>-1</c>,
/// then wires the arrows, <c>Home</c> and <c>End</c> on the container — so one tab stop reaches the whole row.
/// </para>
/// </remarks>
internal sealed class RovingFocus(IJSRuntime script) : IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Shell/Roving.js";

    // the in-flight import, shared so two renders asking for the module at once share one import
    private Task<IJSObjectReference>? _importing;

    private IJSObjectReference? _module;
    private ElementReference _row;
    private string? _orientation;

    public async Task RoveAsync(ElementReference row, string orientation)
    {
        // the row is keyed by identity and orientation · every other render of the caller changes neither, so
        // asking again would answer with a no-op after a round trip for nothing
        if (_orientation == orientation && _row.Id == row.Id)
            return;

        // recorded before the await, so a render that arrives while this call is still in flight
        // with the same row returns early instead of asking twice
        _orientation = orientation;
        _row = row;

        try
        {
            await (await ModuleAsync()).InvokeVoidAsync("rove", row, orientation);
        }
        catch
        {
            _orientation = null; // a row that was not wired is asked for again by the next render

            throw;
        }
    }

    public ValueTask DisposeAsync() => ScriptModules.LetGoAsync(_module, "release", _row);

    private async Task<IJSObjectReference> ModuleAsync()
    {
        Task<IJSObjectReference> importing = _importing ??= script.InvokeAsync<IJSObjectReference>("import", TheModule).AsTask();

        // only the call whose task is still the shared one clears it · a newer import started
        // after the failure is left in place
        try
        {
            return _module = await importing;
        }
        catch when (_importing == importing)
        {
            _importing = null; // a failed import is not kept, so the next call tries again

            throw;
        }
    }
}
