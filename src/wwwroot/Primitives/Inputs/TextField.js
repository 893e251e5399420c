// The text fields' script: selecting, breaking lines, keeping a number field to digits, and
// following the pointer over a field's marked spans.

const marked = new WeakMap();
const selecting = new WeakMap();
const digits = new WeakMap();
const breaking = new WeakSet();
const selected = new WeakSet();
const Watched = "[data-selects-when-drawn]";
let awaited = 0;
let watcher = null;

/** Focuses the input and selects all of its text. */
export function select(input) {
    if (!input) return;
    input.focus();
    input.select();
}

// Puts text in place of the selection and tells the binding, as typing would.
function insert(input, text) {
    input.setRangeText(text, input.selectionStart, input.selectionEnd, "end");
    input.dispatchEvent(new Event("input", { bubbles: true }));
}

/** Breaks the line on Cmd+Shift+Enter (Ctrl+Shift+Enter off the Mac) or the button; a plain Enter breaks none. */
export function multiline(textarea, newLine, keyboard) {
    if (!textarea || breaking.has(textarea)) return;
    breaking.add(textarea);
    const mac = !!keyboard?.mac;
    textarea.addEventListener("keydown", event => {
        if (event.key !== "Enter" || event.isComposing) return;
        event.preventDefault();
        const command = mac ? event.metaKey && !event.ctrlKey : event.ctrlKey && !event.metaKey;
        if (command && event.shiftKey && !event.altKey) insert(textarea, "\n");
    });
    newLine?.addEventListener("click", () => {
        textarea.focus();
        insert(textarea, "\n");
    });
}

/** Keeps the marks' layer scrolled with the input, and tells which marked span the pointer is over. */
export function marks(input, layer, self) {
    if (!input || !layer) return;
    unmark(input);
    const state = { pointed: -1 };
    const follow = () => { layer.scrollLeft = input.scrollLeft; };
    const point = index => {
        if (index === state.pointed) return;
        state.pointed = index;
        self.invokeMethodAsync("Point", index).catch(() => { });
    };
    const move = event => {
        let index = -1;
        for (const span of layer.querySelectorAll("[data-mark]")) {
            for (const box of span.getClientRects()) {
                if (event.clientX >= box.left && event.clientX < box.right) index = Number(span.dataset.mark);
            }
        }
        point(index);
    };
    const leave = () => point(-1);
    const later = () => requestAnimationFrame(follow);
    const redrawn = new MutationObserver(follow);
    redrawn.observe(layer, { childList: true, subtree: true, characterData: true });
    input.addEventListener("scroll", follow);
    input.addEventListener("input", later);
    input.addEventListener("keydown", later);
    input.addEventListener("pointermove", move);
    input.addEventListener("pointerleave", leave);
    state.undo = () => {
        redrawn.disconnect();
        input.removeEventListener("scroll", follow);
        input.removeEventListener("input", later);
        input.removeEventListener("keydown", later);
        input.removeEventListener("pointermove", move);
        input.removeEventListener("pointerleave", leave);
    };
    marked.set(input, state);
    follow();
}

export function unmark(input) {
    const state = input && marked.get(input);
    if (!state) return;
    state.undo();
    marked.delete(input);
}

/** Selects the input's text whenever it takes the focus, or no longer. */
export function selectOnFocus(input, on) {
    if (!input) return;
    const listener = selecting.get(input);
    if (listener) {
        input.removeEventListener("focus", listener);
        selecting.delete(input);
    }
    if (!on) return;
    const focused = () => input.select();
    input.addEventListener("focus", focused);
    selecting.set(input, focused);
}

/** Lets only ASCII digits into the input, or anything again. */
export function digitsOnly(input, on) {
    if (!input) return;
    const state = digits.get(input);
    if (state) {
        input.removeEventListener("beforeinput", state.typed);
        input.removeEventListener("paste", state.pasted);
        digits.delete(input);
    }
    if (!on) return;
    const typed = event => {
        if (event.inputType.startsWith("insert") && event.data && /[^0-9]/.test(event.data)) event.preventDefault();
    };
    // A pasted text keeps its digits.
    const pasted = event => {
        const text = event.clipboardData?.getData("text") ?? "";
        if (!/[^0-9]/.test(text)) return;
        event.preventDefault();
        insert(input, text.replace(/[^0-9]/g, ""));
    };
    input.addEventListener("beforeinput", typed);
    input.addEventListener("paste", pasted);
    digits.set(input, { typed, pasted });
}

// Focuses and selects each field drawn with the attribute, once, while fields wait for it.
function take() {
    for (const element of document.querySelectorAll(Watched)) {
        if (awaited === 0) break;
        if (selected.has(element)) continue;
        selected.add(element);
        awaited--;
        element.focus();
        element.select?.();
    }
    if (awaited === 0) stopWatching();
}

function stopWatching() {
    watcher?.disconnect();
    watcher = null;
}

/** Counts one more field to select when it is drawn. */
export function selectWhenDrawn() {
    awaited++;
    if (!watcher) {
        watcher = new MutationObserver(take);
        watcher.observe(document.body, { childList: true, subtree: true, attributes: true, attributeFilter: ["data-selects-when-drawn"] });
    }
    take();
}

/** Forgets one field that was never drawn. */
export function forgetWhenDrawn() {
    if (awaited > 0) awaited--;
    if (awaited === 0) stopWatching();
}
