// The tab bar of an editor group: the browser's own reading of the keys the bar takes (save,
// close, the context menu, moving between tabs) and of the middle button (autoscroll) is
// stopped; what they do is the component's.

const kept = new WeakMap();

const moves = new Set(["ArrowLeft", "ArrowRight", "Home", "End"]);

/** Whether the browser keeps Cmd/Ctrl with the letter for itself, as Keyboard.TheBrowserKeeps says. */
const keptByTheBrowser = (letter, keyboard) => letter === "N" || letter === "W" || (letter === "T" && keyboard.mac);

/** Whether the event is Cmd/Ctrl and the letter, as Keyboard.Presses reads it on this machine. */
function presses(event, keyboard, letter) {
    let real = { command: true, alt: false, shift: false };
    if (keyboard.browser && keptByTheBrowser(letter, keyboard)) {
        real = keyboard.mac ? { command: true, alt: true, shift: false } : { command: false, alt: true, shift: true };
    }

    const command = keyboard.mac
        ? !event.ctrlKey && event.metaKey === real.command
        : !event.metaKey && event.ctrlKey === real.command;
    if (!command || event.altKey !== real.alt || event.shiftKey !== real.shift) return false;

    // With Alt the key is read off the code, since Alt changes the letter typed on the Mac.
    return real.alt ? event.code === "Key" + letter : event.key?.toUpperCase() === letter;
}

/** Takes over the keys and the button the bar answers. */
export function keep(list, keyboard) {
    if (!list || kept.has(list)) return;
    keyboard ??= { mac: false, browser: true };

    const press = event => {
        const plain = !event.altKey && !event.ctrlKey && !event.metaKey;
        if ((list.hasAttribute("data-save") && presses(event, keyboard, "S"))
            || (list.hasAttribute("data-close") && presses(event, keyboard, "W"))
            || event.key === "ContextMenu"
            || (event.key === "F10" && event.shiftKey)
            || (plain && moves.has(event.key))) {
            event.preventDefault();
        }
    };
    const down = event => {
        // The middle button would start the browser's autoscroll rather than close the tab.
        if (event.button === 1) event.preventDefault();
    };

    list.addEventListener("keydown", press);
    list.addEventListener("mousedown", down);
    kept.set(list, { press, down });

    list.querySelector("[role=tab][aria-selected=true]")?.scrollIntoView({ block: "nearest", inline: "nearest" });
}

// A tab is focused as a header's tab is.
export { focus } from "./HeaderTabs.js";

/** Undoes keep. */
export function release(list) {
    const listeners = list && kept.get(list);
    if (!listeners) return;

    list.removeEventListener("keydown", listeners.press);
    list.removeEventListener("mousedown", listeners.down);
    kept.delete(list);
}
