// The floating window's pointer half: its header moves it, its grips resize it, both live and held inside its
// area, and the place it lands on is reported; the area it floats in is watched, and its size reported.

const windows = new WeakMap();

// Controls in the header keep their own presses.
const controls = 'button, a, input, select, textarea, [role=tab], [contenteditable]';

function areaOf(win) {
    return win.offsetParent ?? win.parentElement;
}

function placed(win, options, start, dx, dy) {
    const area = areaOf(win);
    const areaWidth = area?.clientWidth ?? Infinity;
    const areaHeight = area?.clientHeight ?? Infinity;
    const widest = Math.max(areaWidth * options.maximumPercent / 100, options.minimumWidth);
    const highest = Math.max(areaHeight * options.maximumPercent / 100, options.minimumHeight);
    const limit = (value, least, most) => Math.min(Math.max(value, least), most);
    let { x, y, width, height } = start;
    const edge = start.edge;

    if (!edge) {
        x += dx;
        y += dy;
    } else {
        // The edge opposite the one dragged stays where it is.
        if (edge.includes('e')) width = limit(width + dx, options.minimumWidth, widest);
        if (edge.includes('s')) height = limit(height + dy, options.minimumHeight, highest);
        if (edge.includes('w')) {
            const right = x + width;
            width = limit(width - dx, options.minimumWidth, Math.min(widest, right));
            x = right - width;
        }
        if (edge.includes('n')) {
            const bottom = y + height;
            height = limit(height - dy, options.minimumHeight, Math.min(highest, bottom));
            y = bottom - height;
        }
    }

    x = limit(x, 0, Math.max(areaWidth - width, 0));
    y = limit(y, 0, Math.max(areaHeight - height, 0));
    return { x: Math.round(x), y: Math.round(y), width: Math.round(width), height: Math.round(height) };
}

export function attach(win, dotnet, options) {
    if (!win) return;
    detach(win);
    const state = { dotnet, options, drag: null, area: null, measured: '' };

    state.observer = new ResizeObserver(() => {
        const area = state.area;
        if (!area) return;
        const size = `${area.clientWidth}x${area.clientHeight}`;
        if (size === state.measured) return;
        state.measured = size;
        dotnet.invokeMethodAsync('AreaMeasured', area.clientWidth, area.clientHeight);
    });

    state.watch = () => {
        const area = areaOf(win);
        if (area === state.area) return;
        state.observer.disconnect();
        state.area = area;
        state.measured = '';
        if (area) state.observer.observe(area);
    };

    state.down = event => {
        if (event.button !== 0 || win.classList.contains('floating-tool-window-docked')) return;
        const grip = event.target.closest('.floating-tool-window-grip');
        const header = !grip && event.target.closest('.tool-window-header');
        if (!grip && (!header || !win.contains(header) || event.target.closest(controls))) return;
        event.preventDefault();
        win.setPointerCapture(event.pointerId);
        state.watch();
        state.drag = {
            x: win.offsetLeft, y: win.offsetTop, width: win.offsetWidth, height: win.offsetHeight,
            edge: grip?.dataset.edge, fromX: event.clientX, fromY: event.clientY, now: null,
        };
    };

    state.move = event => {
        const drag = state.drag;
        if (!drag) return;
        drag.now = placed(win, state.options, drag, event.clientX - drag.fromX, event.clientY - drag.fromY);
        win.style.left = `${drag.now.x}px`;
        win.style.top = `${drag.now.y}px`;
        win.style.width = `${drag.now.width}px`;
        win.style.height = `${drag.now.height}px`;
    };

    state.up = event => {
        const drag = state.drag;
        if (!drag) return;
        state.drag = null;
        if (win.hasPointerCapture(event.pointerId)) win.releasePointerCapture(event.pointerId);
        const now = drag.now;
        if (now && (now.x !== drag.x || now.y !== drag.y || now.width !== drag.width || now.height !== drag.height))
            dotnet.invokeMethodAsync('Placed', now.x, now.y, now.width, now.height);
    };

    win.addEventListener('pointerdown', state.down);
    win.addEventListener('pointermove', state.move);
    win.addEventListener('pointerup', state.up);
    win.addEventListener('pointercancel', state.up);
    windows.set(win, state);
    state.watch();
}

export function detach(win) {
    const state = win && windows.get(win);
    if (!state) return;
    windows.delete(win);
    state.observer.disconnect();
    win.removeEventListener('pointerdown', state.down);
    win.removeEventListener('pointermove', state.move);
    win.removeEventListener('pointerup', state.up);
    win.removeEventListener('pointercancel', state.up);
}
