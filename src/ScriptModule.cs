using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui;

/// <summary>A browser script module that is imported once and called through,
/// held by the code that uses it rather than by a component.</summary>
internal sealed class ScriptModule
{
    /// <summary>The members a read result needs kept when trimmed.</summary>
    private const DynamicallyAccessedMemberTypes Read = DynamicallyAccessedMemberTypes.PublicProperties
        | DynamicallyAccessedMemberTypes.PublicFields
        | DynamicallyAccessedMemberTypes.PublicConstructors;

    /// <summary>
    /// Shared by overlapping imports; cleared only after a failure.
    /// </summary>
    private Task<bool>? _importing;
    private IJSObjectReference? _module;

    /// <summary>Where the browser script is.</summary>
    public required string Path { get; init; }

    /// <summary>True once the module has been released.</summary>
    public bool Disposed { get; private set; }

    /// <summary>True once the module has been imported and not released.</summary>
    public bool Imported => !Disposed && _module is not null;

    /// <summary>
    /// Imports the module once, so calls that overlap share one import.
    /// </summary>
    /// <param name="script">The JavaScript runtime.</param>
    /// <returns>
    /// True once the module is imported and has not been released.
    /// </returns>
    public async Task<bool> ImportAsync(IJSRuntime script)
    {
        if (Disposed)
            return false;

        // An import finished earlier answers at once, without awaiting the shared task again.
        if (_module is not null)
            return true;

        // Calls that overlap await the same import. A failed import is cleared,
        // so a later call imports again instead of getting the same failure.
        var importing = _importing ??= ImportModuleAsync(script);
        try
        {
            return await importing;
        }
        catch when (ReferenceEquals(_importing, importing))
        {
            _importing = null;
            throw;
        }
    }

    private async Task<bool> ImportModuleAsync(IJSRuntime script)
    {
        var module = await script.InvokeAsync<IJSObjectReference>("import", Path);
        // The module may be released while its import is under way; the late reference is let go
        // at once and not kept.
        if (Disposed)
        {
            await module.LetGoAsync();
            return false;
        }

        _module = module;
        return true;
    }

    /// <summary>Calls a function of the module that returns nothing.</summary>
    public async Task CallAsync(string identifier, params object?[]? arguments)
    {
        // Calls before the import or after release do nothing rather than fail.
        if (_module is null || Disposed)
            return;

        await _module.InvokeVoidAsync(identifier, arguments);
    }

    /// <summary>
    /// Calls a function of the module, and gives <paramref name="otherwise"/> when the module
    /// has not been imported or has been released.
    /// </summary>
    /// <param name="otherwise">What there is with no module</param>
    public async Task<T> InvokeAsync<[DynamicallyAccessedMembers(Read)] T>(T otherwise, string identifier, params object?[]? arguments)
    {
        if (_module is null || Disposed)
            return otherwise;

        // Script failures and disconnection surface to the caller here; only release swallows
        // them.
        return await _module.InvokeAsync<T>(identifier, arguments);
    }

    /// <summary>Asks the module for a record, and gives none when there is no module.</summary>
    public async Task<T?> ReadAsync<T>(string identifier, JsonTypeInfo<T> type, params object?[]? arguments)
        where T : class
    {
        if (_module is null || Disposed)
            return null;

        return await _module.ReadAsync(identifier, type, arguments);
    }

    /// <summary>Releases the module.</summary>
    /// <param name="release">The module's own release function, run before the reference is disposed</param>
    public async ValueTask DisposeAsync(string? release = null, params object?[]? arguments)
    {
        // Set first, so an import still under way lets go of its module when it arrives.
        Disposed = true;

        if (_module is null)
            return;

        // The field is cleared before awaiting, so a second release, or a call racing this one,
        // finds no module.
        var module = _module;
        _module = null;
        await module.LetGoAsync(release, arguments);
    }
}
