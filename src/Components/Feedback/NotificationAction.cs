using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Components.Feedback;

/// <summary>
/// One thing a notification offers.
/// </summary>
/// <param name="Label">The label on the control, marked with the access keys like a toolbar button's.</param>
/// <param name="Disabled">Whether the control is loaded; the notification still stands, the route simply does not want setting off.</param>
/// <param name="OnClick">Handed the event when the control is used.</param>
/// <remarks>
/// Three lines, the stacked form.
///
/// WHO SETS ONE OFF. A page queues a notification with its actions the way any other
/// action handler says what it wants said; the notification says nothing about what it
/// does, only what it is named and whether it stands. Setting a route off is the page
/// holding the state that makes it unavailable, not the notification asking to
/// disappear.
///
/// DOWN IS WHAT A TOUCH IS ASKED FOR. An action has a hit area that stands still at a
/// compact touch, but NOT AT ANY OTHER: the rounds measure their controls at the size a
/// touch is given, and the notifications take the same wherever they stand, for the
/// reason an action's still does. A notification gone away to have its action used is
/// work undone, and at a smaller control than the pointer has earned is the same trap
/// the hit-area rule exists against.
/// </remarks>
public sealed record NotificationAction
{
    /// <summary>The label on the control, marked with the access keys like a toolbar button's.</summary>
    public required string Label { get; init; }

    /// <summary>
    /// Whether the control is loaded. The notification still stands while its route is
    /// worked out; what works is asked not to.
    /// </summary>
    public bool Disabled { get; init; }

    /// <summary>Handed the event when the control is used.</summary>
    public EventCallback OnClick { get; init; }
}
