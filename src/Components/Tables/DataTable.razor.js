// The keys, clicks and view of a DataTable, handed to .NET. Each grid keeps its state here, by its element.
const kept = new Map();

const Rows = ':scope > .data-table-item[role=row]';

export function keep(grid, self) {
    if (!grid || kept.has(grid)) return;
    const state = { self, view: null, frame: 0, menu: false, focused: null };
    const on = (target, name, handler, options) => {
        target.addEventListener(name, handler, options);
        return () => target.removeEventListener(name, handler, options);
    };
    const report = () => {
        if (state.frame || grid.dataset.columnsBefore === undefined) return;
        state.frame = requestAnimationFrame(() => {
            state.frame = 0;
            view(grid, state);
        });
    };
    state.undo = [
        on(grid, 'keydown', e => pressed(grid, state, e)),
        on(grid, 'click', e => clicked(grid, state, e, 'click')),
        on(grid, 'dblclick', e => clicked(grid, state, e, 'dblclick')),
        on(grid, 'contextmenu', e => clicked(grid, state, e, 'contextmenu')),
        on(grid, 'pointerdown', () => state.menu = false),
        on(grid, 'focusin', e => state.focused = e.target),
        // Focus that moves on to something outside the grid is not brought back.
        on(grid, 'focusout', e => { if (e.relatedTarget && !grid.contains(e.relatedTarget)) state.focused = null; }),
        on(document, 'scroll', report, { capture: true, passive: true }),
        on(window, 'resize', report)
    ];
    state.resized = new ResizeObserver(report);
    state.resized.observe(grid);
    kept.set(grid, state);
    view(grid, state);
}

export function margin(grid) {
    const state = kept.get(grid);
    if (!state) return;
    requestAnimationFrame(() => {
        if (kept.get(grid) !== state) return;
        // The rows drawn may be of another height than was reckoned with, so the view is told again first.
        view(grid, state);
        state.self.invokeMethodAsync('Margin');
    });
}

export function settle(grid) {
    const state = kept.get(grid);
    // Only focus that was in the grid and fell out with a removed row is brought back, once the stop is drawn.
    if (!state || !state.focused || state.focused.isConnected) return;
    state.focused = null;
    let frames = 60;
    const wait = () => {
        const active = document.activeElement;
        if (kept.get(grid) !== state || (active && active !== document.body)) return;
        const stop = grid.querySelector(':scope > .data-table-item[tabindex="0"]');
        if (stop) stop.focus();
        else if (--frames > 0) requestAnimationFrame(wait);
    };
    wait();
}

export function focus(grid, id, index) {
    const row = document.getElementById(id);
    if (row && grid.contains(row)) {
        row.focus();
        return;
    }
    // The row is not drawn: the view is scrolled to where it stands, and it is focused once drawn.
    scrollTo(grid, index);
    let frames = 60;
    const wait = () => {
        const drawn = document.getElementById(id);
        if (drawn && grid.contains(drawn)) drawn.focus();
        else if (--frames > 0 && kept.has(grid)) requestAnimationFrame(wait);
    };
    requestAnimationFrame(wait);
}

export function reveal(grid, place) {
    const row = grid.querySelector(`:scope > .data-table-item[aria-rowindex="${place + 2}"]`);
    if (row) row.scrollIntoView({ block: 'nearest' });
    else scrollTo(grid, place);
}

export function release(grid) {
    const state = kept.get(grid);
    if (!state) return;
    kept.delete(grid);
    state.undo.forEach(undo => undo());
    state.resized.disconnect();
    if (state.frame) cancelAnimationFrame(state.frame);
}

function words(list) {
    return (list || '').split(' ').filter(word => word);
}

// The name a key goes by in the lists the grid is given: the space bar is "Space".
function nameOf(e) {
    return e.key === ' ' ? 'Space' : e.key;
}

function matches(e, chord) {
    const parts = chord.split('+');
    const key = parts.pop();
    const has = name => parts.includes(name);
    if (e.ctrlKey !== has('Control') || e.altKey !== has('Alt') || e.shiftKey !== has('Shift') || e.metaKey !== has('Meta')) return false;
    if (nameOf(e).toLowerCase() === key.toLowerCase()) return true;
    // A letter is also known by where it is, as Alt turns it into another character.
    return key.length === 1 && /[a-z]/i.test(key) && e.code === 'Key' + key.toUpperCase();
}

function rowOf(grid, target) {
    const row = target instanceof Element ? target.closest('.data-table-item[role=row]') : null;
    return row && row.parentElement === grid ? row : null;
}

function pressed(grid, state, e) {
    // The chooser's menu answers its own keys.
    if (e.target instanceof Element && e.target.closest('.data-table-chooser')) return;
    const row = rowOf(grid, e.target);
    const chord = words(grid.dataset.chords).find(chord => matches(e, chord));
    if (chord) {
        e.preventDefault();
        state.menu = chord === 'ContextMenu' || chord === 'Shift+F10';
        state.self.invokeMethodAsync('Chorded', row ? row.id : null, e.key, e.code, e.ctrlKey, e.shiftKey, e.altKey, e.metaKey);
        return;
    }
    // Plain keys count only on the row itself, not on what its cells hold.
    if (!row || row !== e.target || e.ctrlKey || e.shiftKey || e.altKey || e.metaKey) return;
    const name = nameOf(e);
    if (!words(grid.dataset.keys).includes(name)) return;
    e.preventDefault();
    state.self.invokeMethodAsync('Pressed', row.id, name);
}

function clicked(grid, state, e, kind) {
    const row = rowOf(grid, e.target);
    if (kind === 'contextmenu') {
        // The menu a key has already opened is not opened again by the browser's own event.
        const opened = state.menu;
        state.menu = false;
        if (!row || !words(grid.dataset.clicks).includes(kind)) return;
        e.preventDefault();
        if (!opened) state.self.invokeMethodAsync('ContextMenu', row.id, e.clientX, e.clientY);
        return;
    }
    // The row's box answers its own clicks.
    if (!row || e.target.closest('.data-table-box') || !words(grid.dataset.clicks).includes(kind)) return;
    if (kind === 'click') state.self.invokeMethodAsync('Clicked', row.id, e.shiftKey, e.ctrlKey, e.metaKey);
    else state.self.invokeMethodAsync('DoubleClicked', row.id);
}

// What scrolls the grid up and down: the nearest element around it that does, or else the page.
function scrollerOf(grid) {
    for (let at = grid; at && at !== document.body && at !== document.documentElement; at = at.parentElement) {
        const overflow = getComputedStyle(at).overflowY;
        if ((overflow === 'auto' || overflow === 'scroll') && at.scrollHeight > at.clientHeight) return at;
    }
    return null;
}

// Where the grid can be seen: the window, cut by every element around the grid that clips it.
function seen(grid) {
    let left = 0, top = 0, right = document.documentElement.clientWidth, bottom = window.innerHeight;
    for (let at = grid; at && at !== document.body && at !== document.documentElement; at = at.parentElement) {
        const style = getComputedStyle(at);
        if (style.overflowX === 'visible' && style.overflowY === 'visible') continue;
        const box = at.getBoundingClientRect();
        const l = box.left + at.clientLeft, t = box.top + at.clientTop;
        left = Math.max(left, l);
        top = Math.max(top, t);
        right = Math.min(right, l + at.clientWidth);
        bottom = Math.min(bottom, t + at.clientHeight);
    }
    return { left, top, width: Math.max(0, right - left), height: Math.max(0, bottom - top) };
}

// What stands where the first row is, right below the header: a spacer, a row or a filler.
function bodyOf(grid) {
    return grid.querySelector(':scope > .table-header')?.nextElementSibling ?? null;
}

function rowHeight(grid) {
    const row = grid.querySelector(Rows);
    return row ? row.getBoundingClientRect().height : 0;
}

function view(grid, state) {
    if (grid.dataset.columnsBefore === undefined) return;
    const header = grid.querySelector(':scope > .table-header');
    const body = header?.nextElementSibling;
    if (!body) return;
    const shown = seen(grid);
    const lead = header.querySelector(':scope > .data-table-box')?.getBoundingClientRect().width ?? 0;
    const told = [
        shown.left - (header.getBoundingClientRect().left + lead),
        shown.top - body.getBoundingClientRect().top,
        shown.width,
        shown.height,
        rowHeight(grid)
    ];
    if (state.view && told.every((value, at) => Math.abs(value - state.view[at]) < 0.5)) return;
    state.view = told;
    state.self.invokeMethodAsync('View', ...told);
}

// Scrolls as little as brings the row at a place into view, from where it stands among the rows.
function scrollTo(grid, place) {
    const body = bodyOf(grid);
    if (!body) return;
    const scroller = scrollerOf(grid);
    const shown = seen(grid);
    const height = rowHeight(grid) || 24;
    const top = body.getBoundingClientRect().top + place * height - shown.top;
    const by = top < 0 ? top : top + height > shown.height ? top + height - shown.height : 0;
    if (by === 0) return;
    if (scroller) scroller.scrollTop += by;
    else window.scrollBy(0, by);
}
