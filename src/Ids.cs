using System.Globalization;

namespace Jalronor.Sdk.Ui;

/// <summary>Element ids made up for the instances of a component, so two of them on one page never share one.</summary>
internal static class Ids
{
    private static long _made;

    /// <summary>An id no other call gives, starting with the prefix.</summary>
    public static string Of(string prefix) => string.Create(CultureInfo.InvariantCulture, $"{prefix}-{Interlocked.Increment(ref _made)}");
}
