// Roving focus across a row of controls: one control of the row is in the tab order, the arrows, Home and End
// move between them. The row is watched, so controls added, removed or disabled later are followed.

const rows = new WeakMap();

const controls = 'button, a[href], input:not([type=hidden]), select, textarea';

// What a popup, a tooltip or a dialog opened from a control of the row holds is not the row's.
const aside = '[role=menu], [role=listbox], [role=dialog], [role=tooltip], [popover], .popup-panel';

const keys = {
    horizontal: { ArrowLeft: -1, ArrowRight: 1 },
    vertical: { ArrowUp: -1, ArrowDown: 1 },
};

function controlsOf(row) {
    return [...row.querySelectorAll(controls)].filter(control => {
        if (control.disabled || control.closest('[hidden]')) return false;
        const popup = control.closest(aside);
        return !popup || !row.contains(popup);
    });
}

// Exactly one control keeps tabindex 0: the one focused last, or the first while that one is gone.
function settle(row, state) {
    const all = controlsOf(row);
    if (!all.includes(state.current)) state.current = all[0] ?? null;
    for (const control of all) control.tabIndex = control === state.current ? 0 : -1;
    return all;
}

export function rove(row, orientation) {
    if (!row) return;
    release(row);
    const state = { orientation, current: null };

    state.focus = event => {
        if (controlsOf(row).includes(event.target)) {
            state.current = event.target;
            settle(row, state);
        }
    };

    state.press = event => {
        if (event.defaultPrevented || event.altKey || event.ctrlKey || event.metaKey) return;
        const all = settle(row, state);
        const at = all.indexOf(event.target);
        if (at < 0) return;
        // A field keeps the arrows of its own axis for its caret.
        const step = keys[state.orientation]?.[event.key];
        if (step && event.target.matches('input, textarea, select')) return;
        const next = event.key === 'Home' ? 0
            : event.key === 'End' ? all.length - 1
            : step ? (at + step + all.length) % all.length
            : -1;
        if (next < 0) return;
        event.preventDefault();
        state.current = all[next];
        settle(row, state);
        state.current.focus();
    };

    state.observer = new MutationObserver(() => settle(row, state));
    state.observer.observe(row, { childList: true, subtree: true, attributes: true, attributeFilter: ['disabled', 'hidden'] });
    row.addEventListener('focusin', state.focus);
    row.addEventListener('keydown', state.press);
    rows.set(row, state);
    settle(row, state);
}

export function release(row) {
    const state = row && rows.get(row);
    if (!state) return;
    rows.delete(row);
    state.observer.disconnect();
    row.removeEventListener('focusin', state.focus);
    row.removeEventListener('keydown', state.press);
}
