namespace Jalronor.Sdk.Ui.Primitives.Feedback;

/// <summary>
/// How a status fragment and an error summary turn a tone into the stylesheet that
/// paints it, shared so one tone cannot end up one colour on its own and another on
/// its neighbour.
/// </summary>
internal static class StatusTones
{
    /// <summary>
    /// The stylesheet role that paints a fragment of the given tone.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A tone that means no level.
    /// </exception>
    public static string RoleOf(StatusTone tone) => tone switch
    {
        StatusTone.Neutral => "--text-secondary",
        StatusTone.Success => "--success",
        StatusTone.Info => "--link",
        StatusTone.Warning => "--warning-text",
        StatusTone.Error => "--error-text",
        _ => throw new ArgumentOutOfRangeException(nameof(tone), tone, "The tone is not one of the tones of a state.")
    };
}
