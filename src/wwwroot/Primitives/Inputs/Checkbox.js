// The checkbox's script: the space bar toggles the box, so it does not scroll the page as well.

const kept = new WeakMap();

/** Keeps the space bar pressed on the box from scrolling the page; the key still reaches the page's listeners. */
export function keep(box) {
    if (!box || kept.has(box)) return;
    const down = event => {
        if (event.key === " ") event.preventDefault();
    };
    box.addEventListener("keydown", down);
    kept.set(box, down);
}

export function release(box) {
    const down = box && kept.get(box);
    if (!down) return;
    box.removeEventListener("keydown", down);
    kept.delete(box);
}
