/*
 * Describes a keyed, labelled moment on a time axis, optionally running until End, with a status
 * tone.
 */
using Jalronor.Sdk.Ui.Primitives.Feedback;
namespace Jalronor.Sdk.Ui.Components.Charts
{
public sealed record ChartMark
{
public required string Key { get; init; }

public required DateTimeOffset At { get; init; }

public DateTimeOffset? End { get; init; }

public required string Label { get; init; }

public StatusTone Tone { get; init; }
}
}
