// Measures the axis of the timelines, reports the option under the pointer, and scrolls an option
// into view; the lanes themselves are drawn by .NET.

const RowHeight = 24;

const frames = new Map();

export function observe(frame, room, self) {
    release(frame);
    const state = { self, pointed: null };
    const width = () => room.getBoundingClientRect().width;
    state.observer = new ResizeObserver(() => self.invokeMethodAsync("Measured", width()));
    state.observer.observe(room);
    state.over = event => point(state, event.target instanceof Element ? event.target.closest("[role=option][id]") : null);
    state.out = event => {
        if (!frame.contains(event.relatedTarget)) point(state, null);
    };
    // The arrows move the cursor among the options rather than scrolling the page.
    state.keys = event => {
        if (event.key.startsWith("Arrow") && !event.altKey && !event.ctrlKey && !event.metaKey) event.preventDefault();
    };
    frame.addEventListener("pointerover", state.over);
    frame.addEventListener("pointerout", state.out);
    frame.addEventListener("keydown", state.keys);
    frames.set(frame, state);
    return width();
}

export function release(frame) {
    const state = frames.get(frame);
    if (!state) return;
    state.observer.disconnect();
    frame.removeEventListener("pointerover", state.over);
    frame.removeEventListener("pointerout", state.out);
    frame.removeEventListener("keydown", state.keys);
    frames.delete(frame);
}

// The lane's row is scrolled to first, since it may not be rendered while it is out of view.
export function reveal(frame, id, place) {
    const option = () => document.getElementById(id);
    const rows = frame.querySelector(".time-lanes-rows");
    if (!option() && rows) {
        const top = rows.getBoundingClientRect().top + place * RowHeight;
        const scroller = scrollerOf(rows);
        const view = scroller === document.scrollingElement
            ? { top: 0, bottom: window.innerHeight }
            : scroller.getBoundingClientRect();
        if (top < view.top) scroller.scrollTop -= view.top - top;
        else if (top + RowHeight > view.bottom) scroller.scrollTop += top + RowHeight - view.bottom;
    }
    let tries = 0;
    const attempt = () => {
        const found = option();
        if (found) found.scrollIntoView({ block: "nearest", inline: "nearest" });
        else if (++tries < 30) requestAnimationFrame(attempt);
    };
    attempt();
}

function point(state, option) {
    const id = option?.id ?? null;
    if (id === state.pointed) return;
    state.pointed = id;
    state.self.invokeMethodAsync("Pointed", id);
}

function scrollerOf(element) {
    for (let parent = element.parentElement; parent; parent = parent.parentElement) {
        const overflow = getComputedStyle(parent).overflowY;
        if ((overflow === "auto" || overflow === "scroll") && parent.scrollHeight > parent.clientHeight) return parent;
    }
    return document.scrollingElement;
}
