// Ties a pair's label to its control: For names an element id, or else a selector inside the pair's control.
const kept = new WeakMap();
let made = 0;

export function attach(label) {
    if (!label || kept.has(label)) return;
    const target = label.getAttribute('for');
    if (!target) return;
    let control = document.getElementById(target);
    if (!control) {
        const box = label.parentElement?.querySelector(':scope > .labelled-input-control');
        try { control = box?.querySelector(target) ?? null; } catch { control = null; }
    }
    if (!control) return;
    const held = { target, control, madeId: false, madeLabelId: false, labelledBy: null, onClick: null };
    if (!control.id) { control.id = `labelled-input-${++made}`; held.madeId = true; }
    if ('labels' in control) {
        // An input, a select, a button, ...: the label's own for serves.
        label.htmlFor = control.id;
    } else {
        // Anything else is named by the label and focused through it.
        if (!label.id) { label.id = `labelled-input-label-${++made}`; held.madeLabelId = true; }
        held.labelledBy = control.getAttribute('aria-labelledby');
        control.setAttribute('aria-labelledby', label.id);
        held.onClick = () => (control.matches('[tabindex], a[href], input, select, textarea, button') ? control
            : control.querySelector('[tabindex]:not([tabindex="-1"]), a[href], input, select, textarea, button') ?? control).focus();
        label.addEventListener('click', held.onClick);
    }
    kept.set(label, held);
}

export function detach(label) {
    const held = kept.get(label);
    if (!held) return;
    kept.delete(label);
    label.setAttribute('for', held.target);
    if (held.onClick) {
        label.removeEventListener('click', held.onClick);
        if (held.labelledBy === null) held.control.removeAttribute('aria-labelledby');
        else held.control.setAttribute('aria-labelledby', held.labelledBy);
        if (held.madeLabelId) label.removeAttribute('id');
    }
    if (held.madeId) held.control.removeAttribute('id');
}
