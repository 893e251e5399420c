using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui;

/// <summary>Reading records from what a browser script module returns.</summary>
internal static class ModuleReadings
{
    /// <summary>Asks the module for a record, which is null when the script returned null or undefined.</summary>
    public static async ValueTask<T?> ReadAsync<T>(this IJSObjectReference module, string identifier, JsonTypeInfo<T> type, params object?[]? args)
        where T : class
        => Read(await module.InvokeAsync<JsonElement?>(identifier, args), type);

    /// <summary>Reads a record from a returned value, or null when the value is null or undefined.</summary>
    public static T? Read<T>(JsonElement? given, JsonTypeInfo<T> type)
        where T : class
        => given is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } read
            ? JsonSerializer.Deserialize(read, type)!
            : null;
}
