// Lays a flow graph out in layers, draws it as SVG, and answers the pointer and the keyboard for it.
// Layers are ranked by the longest path from a source (edges closing a cycle are left out of the
// ranking) and the nodes of a layer are ordered by the places of their predecessors.

const SVG = "http://www.w3.org/2000/svg";
const Between = 64;
const Within = 24;
const Padding = 8;
const Margin = 16;

const views = new Map();

export function mount(surface, frame, self, json, chosen) {
    const state = { surface, frame, self, chosen, view: { x: 0, y: 0, scale: 1 }, nodes: new Map() };
    state.svg = element("svg", { width: "100%", height: "100%", style: "display: block; touch-action: none" });
    state.world = element("g", { class: "graph-view-world" }, state.svg);
    surface.replaceChildren(state.svg);
    listen(state);
    views.set(surface, state);
    lay(state, JSON.parse(json));
    fit(surface);
}

// A new graph keeps the view, unless there was nothing to keep.
export function draw(surface, json, chosen) {
    const state = views.get(surface);
    if (!state) return;
    const empty = state.nodes.size === 0;
    state.chosen = chosen;
    lay(state, JSON.parse(json));
    if (empty) fit(surface);
}

export function choose(surface, chosen) {
    const state = views.get(surface);
    if (!state) return;
    state.chosen = chosen;
    highlight(state);
}

export function fit(surface) {
    const state = views.get(surface);
    if (!state || state.nodes.size === 0) return;
    const { width, height } = sizeOf(state);
    const bounds = state.world.getBBox();
    const scale = Math.min(1, (width - 2 * Margin) / bounds.width, (height - 2 * Margin) / bounds.height);
    state.view.scale = scale > 0 ? scale : 1;
    state.view.x = (width - bounds.width * state.view.scale) / 2 - bounds.x * state.view.scale;
    state.view.y = (height - bounds.height * state.view.scale) / 2 - bounds.y * state.view.scale;
    move(state);
}

export function reveal(surface, id) {
    const state = views.get(surface);
    if (state) show(state, id, true);
}

export function dispose(surface) {
    const state = views.get(surface);
    if (!state) return;
    for (const [target, type, handler, options] of state.listeners) target.removeEventListener(type, handler, options);
    views.delete(surface);
}

function lay(state, graph) {
    const measure = measurer(state.frame);
    const nodes = graph.nodes.map(node => ({ ...node, ...sizeOfNode(node, measure) }));
    const byId = new Map(nodes.map(node => [node.id, node]));
    const out = new Map(nodes.map(node => [node.id, []]));
    const into = new Map(nodes.map(node => [node.id, []]));

    // Edges that close a cycle, found depth first, are not followed by the ranking.
    const seen = new Map();
    const backward = new Set();
    const forward = graph.edges.filter(edge => edge.from !== edge.to);
    for (const edge of forward) out.get(edge.from).push(edge);
    const visit = id => {
        seen.set(id, 1);
        for (const edge of out.get(id)) {
            const mark = seen.get(edge.to);
            if (mark === 1) backward.add(edge);
            else if (!mark) visit(edge.to);
        }
        seen.set(id, 2);
    };
    for (const node of nodes) if (!seen.has(node.id)) visit(node.id);
    for (const edge of forward) if (!backward.has(edge)) into.get(edge.to).push(edge.from);

    const rank = new Map();
    const rankOf = id => {
        if (!rank.has(id)) rank.set(id, into.get(id).reduce((most, from) => Math.max(most, rankOf(from) + 1), 0));
        return rank.get(id);
    };
    const layers = [];
    for (const node of nodes) {
        node.rank = rankOf(node.id);
        (layers[node.rank] ??= []).push(node);
    }

    // Each layer is ordered by the mean place of its predecessors in the layers before it.
    const order = new Map();
    layers.forEach(layer => {
        const keyed = layer.map((node, index) => {
            const places = into.get(node.id).map(from => order.get(from)).filter(place => place !== undefined);
            return { node, key: places.length ? places.reduce((sum, place) => sum + place, 0) / places.length : index };
        });
        keyed.sort((one, other) => one.key - other.key);
        layer.length = 0;
        keyed.forEach(({ node }, index) => {
            layer.push(node);
            order.set(node.id, index);
        });
    });

    // Left to right, a layer is a column; top to bottom, a row. Layers are centred across.
    const across = graph.direction === "TB" ? "width" : "height";
    const along = graph.direction === "TB" ? "height" : "width";
    let start = 0;
    for (const layer of layers) {
        const thickness = Math.max(...layer.map(node => node[along]));
        const length = layer.reduce((sum, node) => sum + node[across], 0) + Within * (layer.length - 1);
        let offset = -length / 2;
        for (const node of layer) {
            const a = start + (thickness - node[along]) / 2;
            if (graph.direction === "TB") {
                node.x = offset;
                node.y = a;
            } else {
                node.x = a;
                node.y = offset;
            }
            offset += node[across] + Within;
        }
        start += thickness + Between;
    }

    state.direction = graph.direction;
    state.nodes = byId;
    render(state, nodes, graph.edges, measure);
}

function sizeOfNode(node, measure) {
    const label = measure.label(node.label);
    const caption = node.caption ? measure.caption(node.caption) : 0;
    const badge = node.badge === null || node.badge === undefined ? 0 : measure.caption(String(node.badge)) + 12;
    return {
        width: Math.ceil(Math.max(label + (badge ? badge + 6 : 0), caption)) + 2 * Padding,
        height: Math.ceil(measure.labelLine + (node.caption ? measure.captionLine : 0)) + 2 * Padding,
        badgeWidth: badge
    };
}

function render(state, nodes, edges, measure) {
    const world = state.world;
    world.replaceChildren();
    const tb = state.direction === "TB";
    for (const edge of edges) {
        const from = state.nodes.get(edge.from), to = state.nodes.get(edge.to);
        const paint = `var(${edge.tone}, currentColor)`;
        const group = element("g", { class: "graph-view-edge", "data-graph-edge": edge.id, style: `color: ${paint}` }, world);
        let x1, y1, x2, y2, c1, c2;
        if (to.rank - from.rank === 1) {
            [x1, y1] = tb ? [from.x + from.width / 2, from.y + from.height] : [from.x + from.width, from.y + from.height / 2];
            [x2, y2] = tb ? [to.x + to.width / 2, to.y] : [to.x, to.y + to.height / 2];
            const bend = Math.max(24, (tb ? y2 - y1 : x2 - x1) / 2);
            [c1, c2] = tb ? [[x1, y1 + bend], [x2, y2 - bend]] : [[x1 + bend, y1], [x2 - bend, y2]];
        } else {
            // An edge that skips layers or runs back arcs out to the side of the layers.
            [x1, y1] = tb ? [from.x, from.y + from.height / 2] : [from.x + from.width / 2, from.y];
            [x2, y2] = tb ? [to.x, to.y + to.height / 2] : [to.x + to.width / 2, to.y];
            const bow = 32 + 0.15 * (tb ? Math.abs(y2 - y1) : Math.abs(x2 - x1));
            [c1, c2] = tb ? [[x1 - bow, y1], [x2 - bow, y2]] : [[x1, y1 - bow], [x2, y2 - bow]];
        }
        element("path", {
            d: `M${x1},${y1} C${c1[0]},${c1[1]} ${c2[0]},${c2[1]} ${x2},${y2}`, fill: "none", stroke: "currentColor",
            "stroke-width": 1.25, "stroke-dasharray": edge.dashed ? "5 4" : null
        }, group);
        const angle = Math.atan2(y2 - c2[1], x2 - c2[0]);
        const point = (turn, length) => `${x2 - length * Math.cos(angle + turn)},${y2 - length * Math.sin(angle + turn)}`;
        element("path", { d: `M${x2},${y2} L${point(0.45, 8)} L${point(-0.45, 8)} Z`, fill: "currentColor" }, group);
        if (edge.label) {
            // The middle of the cubic curve, at t = 0.5.
            const mx = (x1 + 3 * c1[0] + 3 * c2[0] + x2) / 8, my = (y1 + 3 * c1[1] + 3 * c2[1] + y2) / 8;
            element("text", {
                x: mx, y: my - 4, "text-anchor": "middle", fill: "currentColor", style: `font: ${measure.captionFont}`
            }, group).textContent = edge.label;
        }
    }
    for (const node of nodes) {
        const paint = `var(${node.tone}, currentColor)`;
        const group = element("g", {
            class: "graph-view-node", "data-graph-node": node.id, transform: `translate(${node.x},${node.y})`,
            opacity: node.dimmed ? 0.45 : null, style: "cursor: default"
        }, world);
        element("rect", {
            class: "graph-view-node-box", width: node.width, height: node.height, rx: 4, fill: "Canvas",
            style: `stroke: ${paint}`
        }, group);
        element("text", {
            x: Padding, y: Padding + measure.labelLine / 2, "dominant-baseline": "central", fill: "currentColor",
            style: `font: ${measure.labelFont}`
        }, group).textContent = node.label;
        if (node.caption) {
            element("text", {
                x: Padding, y: Padding + measure.labelLine + measure.captionLine / 2, "dominant-baseline": "central",
                style: `fill: ${paint}; font: ${measure.captionFont}`
            }, group).textContent = node.caption;
        }
        if (node.badgeWidth) {
            const badge = element("g", {
                class: "graph-view-badge", transform: `translate(${node.width - Padding - node.badgeWidth},${Padding})`
            }, group);
            element("rect", {
                width: node.badgeWidth, height: measure.labelLine, rx: measure.labelLine / 2, fill: "currentColor",
                "fill-opacity": 0.15
            }, badge);
            element("text", {
                x: node.badgeWidth / 2, y: measure.labelLine / 2, "text-anchor": "middle", "dominant-baseline": "central",
                fill: "currentColor", style: `font: ${measure.captionFont}`
            }, badge).textContent = String(node.badge);
        }
    }
    highlight(state);
    move(state);
}

function highlight(state) {
    for (const group of state.world.querySelectorAll(".graph-view-node")) {
        const chosen = group.dataset.graphNode === state.chosen;
        group.classList.toggle("graph-view-node-chosen", chosen);
        group.firstChild.setAttribute("stroke-width", chosen ? 3 : 1);
    }
}

function move(state) {
    const { x, y, scale } = state.view;
    state.world.setAttribute("transform", `translate(${x},${y}) scale(${scale})`);
}

// Centres a node that is not wholly in view; with always, centres it whatever.
function show(state, id, always) {
    const node = state.nodes.get(id);
    if (!node) return;
    const { width, height } = sizeOf(state);
    const { x, y, scale } = state.view;
    const left = x + node.x * scale, top = y + node.y * scale;
    if (!always && left >= 0 && top >= 0 && left + node.width * scale <= width && top + node.height * scale <= height) return;
    state.view.x = width / 2 - (node.x + node.width / 2) * scale;
    state.view.y = height / 2 - (node.y + node.height / 2) * scale;
    move(state);
}

function pick(state, id) {
    state.chosen = id;
    highlight(state);
    state.self.invokeMethodAsync("Chose", id);
}

// The nearest node the arrow points to, weighing sideways distance double.
function next(state, key) {
    const nodes = [...state.nodes.values()];
    const from = state.nodes.get(state.chosen);
    if (!from) return nodes[0];
    const [dx, dy] = { ArrowLeft: [-1, 0], ArrowRight: [1, 0], ArrowUp: [0, -1], ArrowDown: [0, 1] }[key];
    const cx = from.x + from.width / 2, cy = from.y + from.height / 2;
    let best = null, score = Infinity;
    for (const node of nodes) {
        const ox = node.x + node.width / 2 - cx, oy = node.y + node.height / 2 - cy;
        const ahead = ox * dx + oy * dy, aside = Math.abs(ox * dy) + Math.abs(oy * dx);
        if (ahead <= 0 || node === from) continue;
        if (ahead + 2 * aside < score) {
            score = ahead + 2 * aside;
            best = node;
        }
    }
    return best;
}

function listen(state) {
    const { surface, frame, self } = state;
    const nodeOf = event => event.target instanceof Element ? event.target.closest("[data-graph-node]")?.dataset.graphNode ?? null : null;
    let drag = null;
    const handlers = [
        [surface, "pointerdown", event => {
            if (event.button !== 0) return;
            drag = { x: event.clientX, y: event.clientY, moved: false, pointer: event.pointerId };
        }],
        [surface, "pointermove", event => {
            if (!drag || drag.pointer !== event.pointerId) return;
            const dx = event.clientX - drag.x, dy = event.clientY - drag.y;
            if (!drag.moved && Math.hypot(dx, dy) < 4) return;
            if (!drag.moved) surface.setPointerCapture(event.pointerId);
            drag.moved = true;
            drag.x = event.clientX;
            drag.y = event.clientY;
            state.view.x += dx;
            state.view.y += dy;
            move(state);
        }],
        [surface, "pointerup", event => {
            const moved = drag?.moved;
            drag = null;
            if (moved || event.button !== 0) return;
            frame.focus({ preventScroll: true });
            const id = nodeOf(event);
            if (id !== null && id !== state.chosen) pick(state, id);
        }],
        [surface, "pointercancel", () => drag = null],
        [surface, "dblclick", event => {
            const id = nodeOf(event);
            if (id !== null) self.invokeMethodAsync("Activated", id);
        }],
        [surface, "contextmenu", event => {
            const id = nodeOf(event);
            if (id === null) return;
            event.preventDefault();
            frame.focus({ preventScroll: true });
            if (id !== state.chosen) pick(state, id);
            self.invokeMethodAsync("MenuRequested", id, event.clientX, event.clientY);
        }],
        [surface, "wheel", event => {
            event.preventDefault();
            const box = surface.getBoundingClientRect();
            const px = event.clientX - box.left, py = event.clientY - box.top;
            const scale = Math.min(4, Math.max(0.1, state.view.scale * Math.exp(-event.deltaY * 0.0015)));
            state.view.x = px - (px - state.view.x) * scale / state.view.scale;
            state.view.y = py - (py - state.view.y) * scale / state.view.scale;
            state.view.scale = scale;
            move(state);
        }, { passive: false }],
        [frame, "keydown", event => {
            if (event.altKey || event.ctrlKey || event.metaKey) return;
            if (event.key === "ContextMenu" || (event.key === "F10" && event.shiftKey)) {
                event.preventDefault();
                const group = state.chosen === null ? null : [...state.world.querySelectorAll(".graph-view-node")]
                    .find(each => each.dataset.graphNode === state.chosen);
                if (!group) return;
                const box = group.getBoundingClientRect();
                self.invokeMethodAsync("MenuRequested", state.chosen, box.left + box.width / 2, box.bottom);
            } else if (event.key === "Enter") {
                if (state.nodes.has(state.chosen)) {
                    event.preventDefault();
                    self.invokeMethodAsync("Activated", state.chosen);
                }
            } else if (event.key.startsWith("Arrow")) {
                event.preventDefault();
                const node = next(state, event.key);
                if (!node) return;
                pick(state, node.id);
                show(state, node.id, false);
            }
        }]
    ];
    state.listeners = handlers.map(([target, type, handler, options]) => {
        target.addEventListener(type, handler, options);
        return [target, type, handler, options];
    });
}

function measurer(frame) {
    const context = document.createElement("canvas").getContext("2d");
    const fontOf = type => {
        const span = frame.querySelector(`[data-graph-type=${type}]`);
        const style = getComputedStyle(span ?? frame);
        return { font: style.font, line: Math.ceil(parseFloat(style.fontSize) * 1.3) };
    };
    const label = fontOf("label"), caption = fontOf("caption");
    const width = font => text => {
        context.font = font;
        return context.measureText(text).width;
    };
    return {
        label: width(label.font), caption: width(caption.font), labelFont: label.font, captionFont: caption.font,
        labelLine: label.line, captionLine: caption.line
    };
}

function sizeOf(state) {
    return { width: state.surface.clientWidth, height: state.surface.clientHeight };
}

function element(name, attributes, parent) {
    const made = document.createElementNS(SVG, name);
    for (const [key, value] of Object.entries(attributes)) {
        if (value !== null && value !== undefined) made.setAttribute(key, value);
    }
    parent?.appendChild(made);
    return made;
}
