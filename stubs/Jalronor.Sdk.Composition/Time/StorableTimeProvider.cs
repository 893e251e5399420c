// Stand-in for Jalronor.Sdk.Composition, which can't be had here: only the member the kit calls.
namespace Jalronor.Sdk.Composition.Time;

/// <summary>A <see cref="TimeProvider"/> the kit registers as its clock.</summary>
public sealed class StorableTimeProvider : TimeProvider
{
    /// <summary>The system's clock.</summary>
    public static new TimeProvider System { get; } = new StorableTimeProvider();
}
