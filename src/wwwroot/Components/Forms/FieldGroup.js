// Stretches a group of fields over the width its container leaves it, while one of its members fills.
const kept = new WeakMap();

function lay(root) {
    const parent = root.parentElement;
    if (!parent) return;
    // A nested group is a member of the outer one, which lays it out.
    if (parent.closest('.field-group')) { root.style.width = ''; return; }
    const style = getComputedStyle(parent);
    let room = parent.clientWidth - parseFloat(style.paddingLeft) - parseFloat(style.paddingRight);
    const box = root.getBoundingClientRect();
    // Whatever shares the group's line takes its own width, and the gaps between.
    for (const other of parent.children) {
        if (other === root) continue;
        const near = other.getBoundingClientRect();
        if (near.width > 0 && near.top < box.bottom && near.bottom > box.top) {
            room -= near.width + (parseFloat(style.columnGap) || 0);
        }
    }
    root.style.width = `${Math.max(0, Math.floor(room))}px`;
}

export function fill(root) {
    if (!root || kept.has(root)) return;
    const observer = new ResizeObserver(() => {
        // A group torn down while it filled lets go of its observer here.
        if (!root.isConnected) { release(root); return; }
        lay(root);
    });
    if (root.parentElement) observer.observe(root.parentElement);
    kept.set(root, observer);
    lay(root);
}

export function release(root) {
    const observer = kept.get(root);
    if (!observer) return;
    observer.disconnect();
    kept.delete(root);
    root.style.width = '';
}
