// The tab strip of a page header: the arrows, Home and End move between its tabs rather than
// scrolling the page, and a tab moved to is brought into view.

const kept = new WeakMap();

const moves = new Set(["ArrowLeft", "ArrowRight", "Home", "End"]);

/** Keeps the keys that move between the tabs from also scrolling the page. */
export function keep(list) {
    if (!list || kept.has(list)) return;

    const press = event => {
        if (moves.has(event.key) && !event.altKey && !event.ctrlKey && !event.metaKey) event.preventDefault();
    };
    list.addEventListener("keydown", press);
    kept.set(list, press);

    list.querySelector("[role=tab][aria-selected=true]")?.scrollIntoView({ block: "nearest", inline: "nearest" });
}

/** Focuses the tab with the id, and brings it into view. */
export function focus(list, id) {
    const tab = list && document.getElementById(id);
    if (!tab || !list.contains(tab)) return;

    tab.focus({ preventScroll: true });
    tab.scrollIntoView({ block: "nearest", inline: "nearest" });
}

/** Undoes keep. */
export function release(list) {
    const press = list && kept.get(list);
    if (!press) return;

    list.removeEventListener("keydown", press);
    kept.delete(list);
}
