// A sortable header's button: .NET sorts on Enter and Space and opens the menu on its keys, so the browser does neither.
const kept = new Map();

function pressed(e) {
    if (e.key === 'Enter' || e.key === ' ' || e.key === 'ContextMenu' || (e.key === 'F10' && e.shiftKey)) e.preventDefault();
}

export function keep(button) {
    if (!button || kept.has(button)) return;
    button.addEventListener('keydown', pressed);
    kept.set(button, pressed);
}

export function release(button) {
    if (!kept.has(button)) return;
    button.removeEventListener('keydown', kept.get(button));
    kept.delete(button);
}
