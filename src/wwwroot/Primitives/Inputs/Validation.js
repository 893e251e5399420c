// Holds a field's validation tooltip against its box, above it, below it, or on the side with room.

const Gap = 4;
const Margin = 8;
const held = new WeakMap();

/** Places the tooltip on its side of the box and keeps it there through scrolling and resizing. */
export function hold(box, tooltip, side) {
    if (!box || !tooltip) return;
    letGo(box);
    const lay = () => {
        const field = box.getBoundingClientRect();
        const height = tooltip.offsetHeight;
        const above = field.top - Gap - height;
        const fitsAbove = above >= Margin;
        const fitsBelow = field.bottom + Gap + height <= innerHeight - Margin;
        const up = side === "above" || (side === "fit" && (fitsAbove || !fitsBelow));
        tooltip.style.top = `${up ? above : field.bottom + Gap}px`;
        tooltip.style.left = `${Math.max(Margin, Math.min(field.left, innerWidth - tooltip.offsetWidth - Margin))}px`;
    };
    const sizes = new ResizeObserver(lay);
    sizes.observe(box);
    sizes.observe(tooltip);
    addEventListener("scroll", lay, true);
    addEventListener("resize", lay);
    held.set(box, () => {
        sizes.disconnect();
        removeEventListener("scroll", lay, true);
        removeEventListener("resize", lay);
    });
    lay();
}

/** Stops following the box. */
export function letGo(box) {
    const undo = held.get(box);
    if (!undo) return;
    undo();
    held.delete(box);
}
