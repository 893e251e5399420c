// The splitter's pointer half: a drag along the handle's axis sizes the pane it controls, written live into the
// pane's variable and reported once the drag lands; the pane is watched, and its measured size reported.

const splitters = new WeakMap();

const clamp = (size, options) => Math.min(Math.max(size, options.minimum), Math.max(options.minimum, options.maximum));

// A horizontal handle lies between panes above and below, so it moves up and down.
const along = (event, options) => options.orientation === 'horizontal' ? event.clientY : event.clientX;

function paneOf(options) {
    return document.getElementById(options.controls);
}

function write(options, size) {
    paneOf(options)?.style.setProperty(options.variable, `${size}px`);
}

function watch(state) {
    const pane = paneOf(state.options);
    if (pane === state.pane) return;
    state.observer.disconnect();
    state.pane = pane;
    if (pane) state.observer.observe(pane);
}

export function attach(handle, dotnet, options) {
    if (!handle) return;
    detach(handle);
    const state = { dotnet, options, pane: null, drag: null, measured: 0 };

    state.observer = new ResizeObserver(() => {
        if (!state.pane) return;
        const box = state.pane.getBoundingClientRect();
        const size = Math.round(state.options.orientation === 'horizontal' ? box.height : box.width);
        if (size > 0 && size !== state.measured) {
            state.measured = size;
            dotnet.invokeMethodAsync('AreaMeasured', size);
        }
    });

    state.down = event => {
        if (event.button !== 0 || handle.hidden) return;
        event.preventDefault();
        handle.setPointerCapture(event.pointerId);
        state.drag = { from: along(event, state.options), size: state.options.size, now: state.options.size };
    };

    state.move = event => {
        const drag = state.drag;
        if (!drag) return;
        const delta = along(event, state.options) - drag.from;
        drag.now = clamp(drag.size + (state.options.side === 'after' ? -delta : delta), state.options);
        write(state.options, drag.now);
    };

    state.up = event => {
        const drag = state.drag;
        if (!drag) return;
        state.drag = null;
        if (handle.hasPointerCapture(event.pointerId)) handle.releasePointerCapture(event.pointerId);
        if (drag.now !== drag.size) dotnet.invokeMethodAsync('Dragged', Math.round(drag.now));
    };

    handle.addEventListener('pointerdown', state.down);
    handle.addEventListener('pointermove', state.move);
    handle.addEventListener('pointerup', state.up);
    handle.addEventListener('pointercancel', state.up);
    splitters.set(handle, state);
    write(options, options.size);
    watch(state);
}

export function update(handle, options) {
    const state = handle && splitters.get(handle);
    if (!state) return;
    state.options = options;
    if (!state.drag) write(options, options.size);
    watch(state);
}

export function detach(handle) {
    const state = handle && splitters.get(handle);
    if (!state) return;
    splitters.delete(handle);
    state.observer.disconnect();
    handle.removeEventListener('pointerdown', state.down);
    handle.removeEventListener('pointermove', state.move);
    handle.removeEventListener('pointerup', state.up);
    handle.removeEventListener('pointercancel', state.up);
}
