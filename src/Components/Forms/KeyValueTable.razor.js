// Keeps a plain Enter in the table's fields from the browser and the grid: no submit, no grid move.
// Only the default is stopped, so the table's own key handling still sees the key and adds a row.
const kept = new WeakMap();

export function keep(root) {
    if (!root || kept.has(root)) return;
    const onKey = event => {
        if (event.key !== 'Enter' || event.isComposing || event.shiftKey || event.altKey || event.ctrlKey || event.metaKey) return;
        if (event.target instanceof HTMLInputElement && event.target.closest('.key-value-cell')) event.preventDefault();
    };
    root.addEventListener('keydown', onKey, true);
    kept.set(root, onKey);
}

export function release(root) {
    const onKey = kept.get(root);
    if (!onKey) return;
    root.removeEventListener('keydown', onKey, true);
    kept.delete(root);
}
