using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Threading.Tasks;

namespace Jalronor.Sdk.Ui.Primitives.Inputs;

/// <summary>
/// Holds a tooltip in place for as long as something is of the mind it isn't valid - above, below, or
/// wherever it fits.
/// </summary>
internal sealed class ValidationTooltip(IJSRuntime script) : IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Validation.js";

    private ScriptModule? _module;
    private ElementReference _box;
    private string? _side;
    private bool _disposed;

    public async ValueTask FollowAsync(
        bool invalid,
        ElementReference box,
        ElementReference tooltip,
        ValidationPlacement? placement)
    {
        // Once disposed, a follow with invalid true only lets go; it never imports again.
        if (!invalid || _disposed)
        {
            await LetGoAsync();

            return;
        }

        var side = placement switch
        {
            ValidationPlacement.Above => "above",
            ValidationPlacement.Below => "below",
            _ => "fit",
        };

        // Asking again for the side already held calls no script, so following on every render is
        // cheap.
        if (_side == side)
        {
            return;
        }

        // The box is kept so letting go can name the same element the hold was set on.
        _side = side;
        _box = box;

        var module = _module ??= new ScriptModule { Path = TheModule };

        if (await module.ImportAsync(script))
        {
            await module.CallAsync("hold", box, tooltip, side);
        }
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;

        // Following again after this would try to hold an element that isn't there, so the disposing has
        // to win that race.
        return LetGoAsync();
    }

    private ValueTask LetGoAsync()
    {
        // Forgetting the side makes the next follow hold again, even on the same side.
        _side = null;

        if (_module is not { } module)
        {
            return ValueTask.CompletedTask;
        }

        // The module is cleared before it's disposed, so a second let go returns at once and a
        // later follow imports a fresh one.
        _module = null;

        return module.DisposeAsync("letGo", _box);
    }
}
