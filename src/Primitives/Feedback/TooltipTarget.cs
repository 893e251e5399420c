/*
 * Handed to a tooltip's wrapped content, carrying its described-by value.
 */
namespace Jalronor.Sdk.Ui.Primitives.Feedback;

public sealed record TooltipTarget
{
    public required string? DescribedBy { get; init; }
}
