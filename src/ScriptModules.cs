using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui;

/// <summary>Conveniences for letting go of a browser script module.</summary>
public static class ScriptModules
{
    /// <summary>Runs the module's own release, when one is named, then disposes the reference.</summary>
    /// <remarks>
    /// <para>A module that was never imported, or whose page or circuit is already gone, is not an error.</para>
    /// </remarks>
    public static async ValueTask LetGoAsync(this IJSObjectReference? module, string? release = null, params object?[]? arguments)
    {
        if (module is null)
            return;

        // The release runs before disposal because the module cannot be called once its reference
        // is disposed.
        if (release is not null)
            await module.ReleaseAsync(release, arguments);

        // A page or circuit already gone makes disposal throw; those failures are swallowed, and
        // any other still surfaces.
        try
        {
            await module.DisposeAsync();
        }
        catch (Exception failure) when (IsGone(failure))
        {
        }
    }
    internal static async ValueTask ReleaseAsync(this IJSObjectReference module, string release, params object?[]? arguments)
    {
        try
        {
            await module.InvokeVoidAsync(release, arguments);
        }
        catch (Exception failure) when (IsGone(failure))
        {
        }
    }

    /// <summary>
    /// A script error counts as gone too, so a release that throws in the browser is also silent.
    /// </summary>
    private static bool IsGone(Exception failure)
        => failure is JSException or JSDisconnectedException or ObjectDisposedException;
}
