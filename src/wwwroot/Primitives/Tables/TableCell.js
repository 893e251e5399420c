// The grip of a resizable table cell: dragged by the pointer, and asked for the width that fits its column.
const kept = new Map();

export function keep(grip, self, min, max) {
    if (!grip || kept.has(grip)) return;
    const state = { self, dragging: false, by: 0, width: 0, told: 0, busy: false };
    const cellOf = () => grip.closest('.table-cell') ?? grip.parentElement;
    // One width at a time goes to .NET while dragging; the last one is always told.
    const tell = async () => {
        if (state.busy || state.width === state.told) return;
        state.busy = true;
        state.told = state.width;
        try { await self.invokeMethodAsync('Dragged', state.told); } finally { state.busy = false; }
        tell();
    };
    const down = e => {
        if (e.button !== 0) return;
        e.preventDefault();
        grip.setPointerCapture(e.pointerId);
        state.dragging = true;
        state.told = 0;
        // Where the grip was taken hold of, from the cell's right edge, so the edge follows the pointer from there.
        state.by = cellOf().getBoundingClientRect().right - e.clientX;
    };
    const move = e => {
        if (!state.dragging) return;
        const width = e.clientX + state.by - cellOf().getBoundingClientRect().left;
        state.width = Math.round(Math.min(max, Math.max(min, width)));
        tell();
    };
    const up = e => {
        if (!state.dragging) return;
        state.dragging = false;
        grip.releasePointerCapture(e.pointerId);
    };
    // Alt with an arrow steps the width in .NET; the browser would go back or forward.
    const key = e => {
        if (e.altKey && (e.key === 'ArrowLeft' || e.key === 'ArrowRight')) e.preventDefault();
    };
    state.handlers = { pointerdown: down, pointermove: move, pointerup: up, pointercancel: up, keydown: key };
    for (const [name, handler] of Object.entries(state.handlers)) grip.addEventListener(name, handler);
    kept.set(grip, state);
}

// The width that shows the whole of the widest cell of the grip's column, among those drawn; 0 for none.
export function fit(grip) {
    const cell = grip.closest('.table-cell');
    const row = cell?.parentElement;
    const table = row?.parentElement;
    if (!table) return 0;
    const index = cell.getAttribute('aria-colindex');
    const at = [...row.children].indexOf(cell);
    let widest = 0;
    for (const each of table.querySelectorAll(':scope > [role=row]')) {
        const other = index ? each.querySelector(`:scope > [aria-colindex="${index}"]`) : each.children[at];
        if (!other || other.hasAttribute('aria-colspan')) continue;
        // Laid out at the width of its content for a moment, and measured.
        const width = other.style.width;
        other.style.width = 'max-content';
        widest = Math.max(widest, other.getBoundingClientRect().width);
        other.style.width = width;
    }
    return Math.ceil(widest);
}

export function release(grip) {
    const state = kept.get(grip);
    if (!state) return;
    kept.delete(grip);
    for (const [name, handler] of Object.entries(state.handlers)) grip.removeEventListener(name, handler);
}
