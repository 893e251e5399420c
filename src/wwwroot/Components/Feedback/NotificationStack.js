// The notification stack: where the focus was in it, so it can stay in place when a notification
// goes, and the measures of a notification (how many links fit on a line, whether its error
// overflows its clamp).

const watched = new WeakMap();

/** The control of a notification the element is, named so the same control can be found in another. */
function controlOf(element, notification) {
    if (element.closest("[data-close]")) return { kind: "close" };
    if (element.closest("[data-notification-action]")) return { kind: "action" };
    if (element.closest(".notification-expand")) return { kind: "expand" };
    if (element.closest("[id$='-more']")) return { kind: "more" };
    const links = notification.querySelector(".notification-links");
    if (links?.contains(element)) {
        const at = [...links.children].findIndex(link => link.contains(element));
        return { kind: "link", at };
    }
    return { kind: "notification" };
}

/** The same control in another notification, or its close button when it has no such control. */
function sameControlIn(notification, control) {
    const focusable = element => element?.matches?.("button, a, [tabindex]") ? element : element?.querySelector?.("button, a, [tabindex]");
    let found = null;
    switch (control.kind) {
        case "action": found = focusable(notification.querySelector("[data-notification-action]")); break;
        case "expand": found = notification.querySelector(".notification-expand"); break;
        case "more": found = focusable(notification.querySelector("[id$='-more']")); break;
        case "link": found = focusable(notification.querySelector(".notification-links")?.children[control.at]); break;
    }
    return found ?? focusable(notification.querySelector("[data-close]"));
}

/** Starts following where the focus is in the stack. */
export function watch(stack) {
    if (!stack || watched.has(stack)) return;

    const state = { last: null };
    state.focusin = event => {
        const notification = event.target.closest?.("[data-notification]");
        state.last = notification && stack.contains(notification)
            ? { key: notification.dataset.notification, control: controlOf(event.target, notification) }
            : null;
    };
    state.focusout = event => {
        // Focus moved on to somewhere outside the stack: it is no longer the stack's to keep. A
        // focused element that is removed takes no other element, and is not let go here.
        if (event.relatedTarget && !stack.contains(event.relatedTarget)) state.last = null;
    };
    stack.addEventListener("focusin", state.focusin);
    stack.addEventListener("focusout", state.focusout);
    watched.set(stack, state);
}

/**
 * After notifications went: when the focus was in one that went, and is lost with it, moves it to
 * the same control in the one that took its place, or to the fallback element when none did.
 */
export function restore(stack, successors, fallback) {
    const state = stack && watched.get(stack);
    const last = state?.last;
    if (!last || !Object.prototype.hasOwnProperty.call(successors ?? {}, last.key)) return;

    // The focus has gone somewhere else meanwhile: it stays there.
    const active = document.activeElement;
    if (active && active !== document.body && active.isConnected) return;

    const successor = successors[last.key];
    const notification = successor == null
        ? null
        : [...stack.querySelectorAll("[data-notification]")].find(element => element.dataset.notification === successor);
    const target = notification ? sameControlIn(notification, last.control) : (fallback ? document.getElementById(fallback) : null);

    state.last = null;
    target?.focus();
}

/** How many links fit on the notification's line, and whether its error overflows the clamp. */
export function measure(notification) {
    if (!notification?.isConnected) return null;

    let fit = 0;
    const links = notification.querySelector(".notification-links");
    if (links) {
        const children = [...links.children];
        const right = links.getBoundingClientRect().right;
        const fits = reserve => children.filter(link => link.getBoundingClientRect().right <= right - reserve + 0.5).length;
        fit = fits(0);
        if (fit < children.length) {
            // The ones that did not fit go behind a more button, which takes room of its own.
            const close = notification.querySelector("[data-close]");
            fit = fits(close ? close.getBoundingClientRect().width : 0);
        }
    }

    let overflows = false;
    const error = notification.querySelector(".notification-error");
    if (error) {
        // Measured at the clamp even when drawn expanded, which is what the expander is for.
        const collapsed = error.classList.contains("notification-error-collapsed");
        if (!collapsed) error.classList.add("notification-error-collapsed");
        overflows = error.scrollHeight > error.clientHeight + 1;
        if (!collapsed) error.classList.remove("notification-error-collapsed");
    }

    return { fit, overflows };
}
