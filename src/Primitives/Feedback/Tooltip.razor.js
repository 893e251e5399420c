// Places a floating tooltip's box on the top layer, beside the element it hangs from.

const gap = 4;

/**
 * Shows the box beside its anchor, given as an element or as an element's id, on the side the
 * placement names: "below", "below-end", "right" or "left". A box already gone, or an anchor not
 * found, is left alone: the words may have been hidden while the call was on its way.
 */
export function place(box, anchor, placement) {
    if (!box?.isConnected) return;
    const target = typeof anchor === "string" ? document.getElementById(anchor) : anchor;
    if (!target?.isConnected) return;

    if (!box.matches(":popover-open")) box.showPopover();

    const a = target.getBoundingClientRect();
    const b = box.getBoundingClientRect();
    let top, left;
    switch (placement) {
        case "below-end":
            top = a.bottom + gap;
            left = a.right - b.width;
            break;
        case "right":
            top = a.top + (a.height - b.height) / 2;
            left = a.right + gap;
            break;
        case "left":
            top = a.top + (a.height - b.height) / 2;
            left = a.left - b.width - gap;
            break;
        default:
            top = a.bottom + gap;
            left = a.left;
    }

    // Kept inside the viewport, so words near an edge are not cut off.
    const root = document.documentElement;
    box.style.top = `${Math.max(0, Math.min(top, root.clientHeight - b.height))}px`;
    box.style.left = `${Math.max(0, Math.min(left, root.clientWidth - b.width))}px`;
}
