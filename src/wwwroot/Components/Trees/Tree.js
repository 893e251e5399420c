// The tree's browser half: it keeps the keys the tree handles from the page, drags rows and asks the tree where
// they may land, tells the tree which lines are in view, and scrolls the active row into view.

const trees = new WeakMap();

// How long a dragged row rests on a closed branch before the branch opens.
const resting = 700;

function stateOf(tree) {
    let state = trees.get(tree);
    if (!state) trees.set(tree, state = { rowHeight: 24 });
    return state;
}

// The height a line is drawn at: the one measured off a drawn row, or the one the tree was given.
function lineHeight(tree, state) {
    if (state.measures) {
        const row = tree.querySelector('[role=treeitem]');
        if (row?.offsetHeight > 0) return row.offsetHeight;
    }
    return state.rowHeight;
}

// Only the keys the tree acts on are kept from the page; the rest, and chords, stay the browser's and the host's.
function handles(tree, event, keyboard) {
    const { key, altKey: alt, ctrlKey: ctrl, metaKey: meta, shiftKey: shift } = event;
    if (alt) return !ctrl && !meta && (key === 'ArrowUp' || key === 'ArrowDown') && tree.dataset.move === 'true';
    const command = keyboard.mac ? meta && !ctrl : ctrl && !meta;
    if (command && !shift && key.toLowerCase() === 'f') return tree.dataset.find === 'true';
    if (key === 'ContextMenu' || (key === 'F10' && shift)) return true;
    if (keyboard.mac ? key === 'Backspace' && meta && !ctrl && !shift : key === 'Delete' && !ctrl && !meta && !shift) return true;
    if (ctrl || meta) return false;
    switch (key) {
        case 'ArrowUp': case 'ArrowDown': case 'ArrowLeft': case 'ArrowRight':
        case 'Home': case 'End': case 'Enter': case '*':
            return true;
        case 'F2':
            return !shift;
        case ' ':
            return tree.dataset.check === 'true';
    }
    return false;
}

export function keep(tree, keyboard) {
    if (!tree) return;
    const state = stateOf(tree);
    state.press = event => {
        if (event.target === tree && handles(tree, event, keyboard)) event.preventDefault();
    };
    tree.addEventListener('keydown', state.press);
}

function placeOf(row, clientY) {
    const box = row.getBoundingClientRect();
    const at = (clientY - box.top) / box.height;
    if (row.getAttribute('aria-disabled') === 'true') return 'inside';
    // A branch takes a drop into itself in its middle; a leaf is only stepped before or after.
    if (row.hasAttribute('aria-expanded')) return at < 0.25 ? 'before' : at > 0.75 ? 'after' : 'inside';
    return at < 0.5 ? 'before' : 'after';
}

function mark(state, row, place) {
    if (state.marked && state.marked !== row) state.marked.removeAttribute('data-drop');
    state.marked = row;
    row?.setAttribute('data-drop', place);
}

export function drag(tree, dotnet) {
    if (!tree) return;
    const state = stateOf(tree);
    state.dotnet = dotnet;
    state.dragged = null;

    const stopResting = () => {
        clearTimeout(state.rest);
        state.rest = null;
        state.restOn = null;
    };
    const end = () => {
        mark(state, null);
        stopResting();
        state.dragged = null;
        state.aimed = null;
    };

    // Rows come and go as the list scrolls, so a row is made draggable when it is pressed.
    state.down = event => {
        const row = event.target.closest('[role=treeitem][data-key]');
        if (row && tree.dataset.move === 'true' && row.getAttribute('aria-disabled') !== 'true') row.draggable = true;
    };

    state.start = event => {
        const row = event.target.closest?.('[role=treeitem][data-key]');
        if (!row || tree.dataset.move !== 'true') return;
        state.dragged = row.dataset.key;
        event.dataTransfer.effectAllowed = 'move';
        event.dataTransfer.setData('text/plain', row.getAttribute('aria-label') ?? row.textContent.trim());
    };

    state.over = event => {
        if (state.dragged === null) return;
        const row = event.target.closest('[role=treeitem][data-key]');
        const target = row ? row.dataset.key : null;
        const place = row ? placeOf(row, event.clientY) : 'end';
        const aim = `${target}\n${place}`;
        if (state.aimed?.aim !== aim)
            state.aimed = { aim, target, place, ok: dotnet.invokeMethod('Aim', state.dragged, target, place) };
        if (state.aimed.ok) {
            event.preventDefault();
            event.dataTransfer.dropEffect = 'move';
            mark(state, row, place);
        } else {
            event.dataTransfer.dropEffect = 'none';
            mark(state, null);
        }

        if (row?.getAttribute('aria-expanded') === 'false') {
            if (state.restOn !== target) {
                stopResting();
                state.restOn = target;
                state.rest = setTimeout(() => dotnet.invokeMethodAsync('Rest', target), resting);
            }
        } else {
            stopResting();
        }
    };

    state.leave = event => {
        if (!tree.contains(event.relatedTarget)) {
            mark(state, null);
            stopResting();
        }
    };

    state.drop = event => {
        if (state.dragged === null) return;
        event.preventDefault();
        const { dragged, aimed } = state;
        end();
        if (aimed?.ok) dotnet.invokeMethodAsync('Drop', dragged, aimed.target, aimed.place);
    };

    state.end = end;
    tree.addEventListener('pointerdown', state.down);
    tree.addEventListener('dragstart', state.start);
    tree.addEventListener('dragover', state.over);
    tree.addEventListener('dragleave', state.leave);
    tree.addEventListener('drop', state.drop);
    tree.addEventListener('dragend', state.end);
}

export function measure(tree) {
    if (!tree) return;
    stateOf(tree).measures = true;
}

export function watch(tree, dotnet, rowHeight) {
    if (!tree) return;
    unwatch(tree);
    const state = stateOf(tree);
    state.rowHeight = rowHeight;
    state.seen = null;
    let frame = 0;

    const view = () => {
        frame = 0;
        const height = lineHeight(tree, state);
        const first = Math.floor(tree.scrollTop / height);
        const last = Math.max(first, Math.ceil((tree.scrollTop + tree.clientHeight) / height) - 1);
        const seen = `${first}:${last}`;
        if (seen === state.seen) return;
        state.seen = seen;
        dotnet.invokeMethodAsync('View', first, last);
    };
    state.view = () => {
        if (!frame) frame = requestAnimationFrame(view);
    };
    state.sizes = new ResizeObserver(state.view);
    state.sizes.observe(tree);
    tree.addEventListener('scroll', state.view, { passive: true });
    view();
}

export function unwatch(tree) {
    const state = tree && trees.get(tree);
    if (!state?.view) return;
    state.sizes.disconnect();
    tree.removeEventListener('scroll', state.view);
    state.view = null;
}

// Scrolls the tree, and only the tree, so that the active row is in view: the drawn row where there is one,
// otherwise its line, which the list has not drawn yet.
export function reveal(tree, activeId, line) {
    if (!tree) return;
    const state = stateOf(tree);
    const row = document.getElementById(activeId);
    const height = lineHeight(tree, state);
    let top, bottom;
    if (row && tree.contains(row)) {
        top = row.getBoundingClientRect().top - tree.getBoundingClientRect().top - tree.clientTop + tree.scrollTop;
        bottom = top + row.offsetHeight;
    } else if (line >= 0) {
        top = line * height;
        bottom = top + height;
    } else {
        return;
    }
    if (top < tree.scrollTop) tree.scrollTop = top;
    else if (bottom > tree.scrollTop + tree.clientHeight) tree.scrollTop = bottom - tree.clientHeight;
}

export function release(tree) {
    const state = tree && trees.get(tree);
    if (!state) return;
    unwatch(tree);
    clearTimeout(state.rest);
    if (state.press) tree.removeEventListener('keydown', state.press);
    if (state.down) {
        tree.removeEventListener('pointerdown', state.down);
        tree.removeEventListener('dragstart', state.start);
        tree.removeEventListener('dragover', state.over);
        tree.removeEventListener('dragleave', state.leave);
        tree.removeEventListener('drop', state.drop);
        tree.removeEventListener('dragend', state.end);
    }
    trees.delete(tree);
}
