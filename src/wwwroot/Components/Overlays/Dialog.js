// The dialog: its grips resize it by the pointer, between its minimum and a share of the window;
// holding it makes it modal (the focus moved into it and kept there, the page behind made inert,
// Enter submitting it); releasing it gives all that back.

const attached = new Map();
const held = [];

const focusables = "a[href], button:not([disabled]), input:not([disabled]):not([type=hidden]), select:not([disabled]), "
    + "textarea:not([disabled]), [tabindex]:not([tabindex='-1']), [contenteditable=true]";

const within = (length, least, greatest) => Math.min(Math.max(length, least), greatest);

/** The window's size, as the dialog reads it. */
const windowSize = () => [window.innerWidth, window.innerHeight];

/** Wires the grips of the panel; answers the window's size. */
export function attach(panel, dotnet, minimumWidth, minimumHeight, maximumPercent) {
    if (!panel) return null;
    detach(panel);

    const state = { dotnet, minimumWidth, minimumHeight, maximumPercent, drag: null };

    state.down = event => {
        const grip = event.target.closest?.(".dialog-grip[data-edge]");
        if (!grip || event.button !== 0 || !panel.contains(grip)) return;
        event.preventDefault();
        grip.setPointerCapture?.(event.pointerId);
        state.drag = {
            grip, edge: grip.dataset.edge, pointer: event.pointerId, x: event.clientX, y: event.clientY,
            width: panel.offsetWidth, height: panel.offsetHeight, moved: false
        };
    };
    state.move = event => {
        const drag = state.drag;
        if (!drag || event.pointerId !== drag.pointer) return;
        const [windowWidth, windowHeight] = windowSize();
        // The panel stands in the middle of the window, so it grows on both sides: twice the
        // pointer's way keeps the grip under the pointer.
        if (drag.edge.includes("e")) {
            drag.widthNow = Math.round(within(drag.width + 2 * (event.clientX - drag.x), state.minimumWidth, windowWidth * state.maximumPercent / 100));
            panel.style.width = drag.widthNow + "px";
        }
        if (drag.edge.includes("s")) {
            drag.heightNow = Math.round(within(drag.height + 2 * (event.clientY - drag.y), state.minimumHeight, windowHeight * state.maximumPercent / 100));
            panel.style.height = drag.heightNow + "px";
        }
        drag.moved = true;
    };
    state.up = event => {
        const drag = state.drag;
        if (!drag || event.pointerId !== drag.pointer) return;
        state.drag = null;
        drag.grip.releasePointerCapture?.(event.pointerId);
        // A click that did not move sizes nothing, so a double-click restores without a resize first.
        if (drag.moved) {
            state.dotnet.invokeMethodAsync("Resized", drag.widthNow ?? panel.offsetWidth, drag.heightNow ?? panel.offsetHeight);
        }
    };
    state.restore = event => {
        if (event.target.closest?.(".dialog-grip[data-edge]")) state.dotnet.invokeMethodAsync("Restored");
    };
    state.resize = () => state.dotnet.invokeMethodAsync("WindowMeasured", ...windowSize());

    panel.addEventListener("pointerdown", state.down);
    panel.addEventListener("pointermove", state.move);
    panel.addEventListener("pointerup", state.up);
    panel.addEventListener("pointercancel", state.up);
    panel.addEventListener("dblclick", state.restore);
    window.addEventListener("resize", state.resize);
    attached.set(panel, state);

    return windowSize();
}

/** Undoes attach. */
export function detach(panel) {
    const state = panel && attached.get(panel);
    if (!state) return;

    panel.removeEventListener("pointerdown", state.down);
    panel.removeEventListener("pointermove", state.move);
    panel.removeEventListener("pointerup", state.up);
    panel.removeEventListener("pointercancel", state.up);
    panel.removeEventListener("dblclick", state.restore);
    window.removeEventListener("resize", state.resize);
    attached.delete(panel);
}

/** Changes the least size the grips allow. */
export function configure(panel, minimumWidth, minimumHeight) {
    const state = panel && attached.get(panel);
    if (!state) return;

    state.minimumWidth = minimumWidth;
    state.minimumHeight = minimumHeight;
}

/** Makes everything on the page but the panel's backdrop inert; answers what it made inert. */
function inertAround(backdrop) {
    const made = [];
    for (let element = backdrop; element && element !== document.body && element.parentElement; element = element.parentElement) {
        for (const sibling of element.parentElement.children) {
            if (sibling !== element && !sibling.inert && !(sibling instanceof HTMLScriptElement)) {
                sibling.inert = true;
                made.push(sibling);
            }
        }
    }
    return made;
}

/** Makes the dialog modal, under the id it is released by. */
export function hold(panel, id, dotnet, initial) {
    if (!panel || held.some(dialog => dialog.id === id)) return;

    const dialog = { id, panel, dotnet, previous: document.activeElement };
    const top = () => held[held.length - 1] === dialog;

    dialog.tab = event => {
        if (event.key !== "Tab" || !top()) return;
        const inside = [...panel.querySelectorAll(focusables)].filter(element => element.getClientRects().length > 0);
        if (inside.length === 0) {
            event.preventDefault();
            panel.focus();
            return;
        }
        const first = inside[0], last = inside[inside.length - 1];
        const active = document.activeElement;
        if (!panel.contains(active)) {
            event.preventDefault();
            (event.shiftKey ? last : first).focus();
        } else if (event.shiftKey && (active === first || active === panel)) {
            event.preventDefault();
            last.focus();
        } else if (!event.shiftKey && active === last) {
            event.preventDefault();
            first.focus();
        }
    };
    dialog.enter = event => {
        if (event.key !== "Enter" || !top() || event.defaultPrevented || event.isComposing || event.repeat
            || event.altKey || event.ctrlKey || event.metaKey || event.shiftKey) return;
        const target = event.target;
        // Enter belongs to what it is pressed in where that takes it itself: a text area, a button,
        // a link, or a list or menu that is open.
        if (target.closest?.("textarea, button, a[href], select, [contenteditable=true], [role=menu], [role=listbox]")
            || target.getAttribute?.("aria-expanded") === "true") return;
        event.preventDefault();
        dialog.dotnet.invokeMethodAsync("Submit");
    };

    // A press outside the panel keeps the focus where it is, in the dialog, so Escape still reaches it.
    dialog.press = event => {
        if (top() && !panel.contains(event.target)) event.preventDefault();
    };

    document.addEventListener("keydown", dialog.tab, true);
    document.addEventListener("mousedown", dialog.press, true);
    panel.addEventListener("keydown", dialog.enter);
    dialog.inert = inertAround(panel.closest(".dialog-backdrop") ?? panel);
    held.push(dialog);

    const start = typeof initial === "string" ? document.getElementById(initial) : initial;
    (start instanceof HTMLElement && panel.contains(start) ? start : panel).focus();
}

/** Undoes hold, and gives the focus back to where it was. */
export function release(id) {
    const at = held.findIndex(dialog => dialog.id === id);
    if (at < 0) return;
    const [dialog] = held.splice(at, 1);

    document.removeEventListener("keydown", dialog.tab, true);
    document.removeEventListener("mousedown", dialog.press, true);
    dialog.panel.removeEventListener("keydown", dialog.enter);
    for (const element of dialog.inert) element.inert = false;

    // Given back only when the focus is still the dialog's, or lost with it.
    const active = document.activeElement;
    if (dialog.previous?.isConnected && (!active || active === document.body || !active.isConnected || dialog.panel.contains(active))) {
        dialog.previous.focus();
    }
}

/** The panel's drawn size. */
export function measure(panel) {
    return panel ? [panel.offsetWidth, panel.offsetHeight] : null;
}
