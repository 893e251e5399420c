// The popup's script: where the panel goes, the browser's own handling of the keys the popup answers, and the grip.
const kept = new WeakMap();

// Keys the lines answer, whose default would scroll the page or move a caret.
const linesKeys = new Set(['ArrowUp', 'ArrowDown', 'ArrowLeft', 'ArrowRight', 'Home', 'End', 'PageUp', 'PageDown', 'Enter', ' ']);
// Keys the search box hands to the lines; Escape would otherwise empty the box before closing it.
const searchKeys = new Set(['ArrowUp', 'ArrowDown', 'Enter', 'Escape']);

export function keep(panel) {
    if (!panel || kept.has(panel)) return;
    const onKey = event => {
        const keys = event.target.classList?.contains('popup-search') ? searchKeys : linesKeys;
        if (keys.has(event.key)) event.preventDefault();
    };
    const onGrip = event => {
        if (!event.target.classList?.contains('popup-grip')) return;
        event.preventDefault();
        const grip = event.target, startX = event.clientX, startY = event.clientY;
        const width = panel.offsetWidth, height = panel.offsetHeight;
        grip.setPointerCapture(event.pointerId);
        const move = moved => {
            panel.style.width = `${Math.max(120, width + moved.clientX - startX)}px`;
            panel.style.height = `${Math.max(48, height + moved.clientY - startY)}px`;
            panel.style.maxHeight = 'none';
        };
        const end = () => {
            grip.removeEventListener('pointermove', move);
            grip.removeEventListener('pointerup', end);
            grip.removeEventListener('pointercancel', end);
        };
        grip.addEventListener('pointermove', move);
        grip.addEventListener('pointerup', end);
        grip.addEventListener('pointercancel', end);
    };
    panel.addEventListener('keydown', onKey);
    panel.addEventListener('pointerdown', onGrip);
    kept.set(panel, { onKey, onGrip });
}

// Works out where the panel goes: below the origin element (beside it, for a submenu), or at the point,
// flipped above when there is more room there, and kept inside the window.
export function place(panel, originId, x, y, beside) {
    if (!panel || !panel.isConnected) return null;
    const margin = 4;
    const viewWidth = document.documentElement.clientWidth, viewHeight = document.documentElement.clientHeight;
    const width = panel.offsetWidth, height = panel.scrollHeight;
    let left = x, top = y, bottom = y;
    const anchor = originId ? document.getElementById(originId) : null;
    if (anchor) {
        const box = anchor.getBoundingClientRect();
        if (beside) {
            left = box.right;
            if (left + width > viewWidth - margin) left = box.left - width;
            top = box.top;
            bottom = box.bottom;
        } else {
            left = box.left;
            top = box.bottom;
            bottom = box.top;
        }
    }
    if (top + height > viewHeight - margin && bottom - margin > viewHeight - margin - top) top = bottom - height;
    left = Math.max(margin, Math.min(left, viewWidth - margin - width));
    top = Math.max(margin, Math.min(top, viewHeight - margin - Math.min(height, viewHeight - 2 * margin)));
    return { left, top, room: viewHeight - margin - top };
}

export function release(panel) {
    const held = kept.get(panel);
    if (!held) return;
    panel.removeEventListener('keydown', held.onKey);
    panel.removeEventListener('pointerdown', held.onGrip);
    kept.delete(panel);
}
