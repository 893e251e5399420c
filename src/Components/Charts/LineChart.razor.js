// Draws a line chart's series, guides and marks as SVG into its surface, and tells .NET where the
// plot lies so the diamonds of the point marks can be placed over it.

const SVG = "http://www.w3.org/2000/svg";
const Units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];
const Minute = 60, Hour = 3600, Day = 86400;
const Steps = [Minute, 2 * Minute, 5 * Minute, 10 * Minute, 15 * Minute, 30 * Minute, Hour, 2 * Hour, 3 * Hour,
    6 * Hour, 12 * Hour, Day, 2 * Day, 7 * Day, 14 * Day, 30 * Day];
const Colours = 5;
const Margin = { top: 8, right: 8, bottom: 20 };

const charts = new Map();

export function mount(surface, legend, json, marks, self, area) {
    const state = { surface, legend, marks, area, self, drawing: JSON.parse(json), width: -1, placed: "" };
    // The buttons of the legend, the marks and "show all" answer Enter (and the legend Space) in .NET
    // as well; their native click is held back so one key press acts once.
    state.keys = event => {
        if (event.altKey || event.ctrlKey || event.metaKey || !(event.target instanceof Element)) return;
        if ((event.key === "Enter" && event.target.closest("[data-chart-series], [data-chart-mark], [data-chart-show-all]")) ||
            (event.key === " " && event.target.closest("[data-chart-series]"))) {
            event.preventDefault();
        }
    };
    for (const element of [legend, marks, area]) element.addEventListener("keydown", state.keys);
    state.observer = new ResizeObserver(() => {
        if (state.area.clientWidth !== state.width) render(state);
    });
    state.observer.observe(area);
    charts.set(surface, state);
    render(state);
}

export function draw(surface, json) {
    const state = charts.get(surface);
    if (!state) return;
    state.drawing = JSON.parse(json);
    render(state);
}

// Drops each series' oldest points and appends the new ones; range, guides and marks are replaced.
export function extend(surface, extension) {
    const state = charts.get(surface);
    if (!state) return;
    const next = JSON.parse(extension);
    const drawing = state.drawing;
    next.series.forEach((each, index) => {
        const series = drawing.series[index];
        series.at = series.at.slice(each.drop).concat(each.at);
        series.values = series.values.slice(each.drop).concat(each.values);
    });
    Object.assign(drawing, { from: next.from, to: next.to, guides: next.guides, marks: next.marks, empty: next.empty });
    render(state);
}

export function dispose(surface) {
    const state = charts.get(surface);
    if (!state) return;
    state.observer.disconnect();
    for (const element of [state.legend, state.marks, state.area]) element.removeEventListener("keydown", state.keys);
    charts.delete(surface);
}

function render(state) {
    const drawing = state.drawing;
    const width = state.width = state.area.clientWidth;
    const height = drawing.height;
    const shown = drawing.series.map((series, place) => ({ series, place })).filter(each => each.series.shown);

    let low = Infinity, high = -Infinity;
    for (const { series } of shown) {
        for (const value of series.values) {
            low = Math.min(low, value);
            high = Math.max(high, value);
        }
    }
    for (const guide of drawing.guides) {
        low = Math.min(low, guide.value);
        high = Math.max(high, guide.value);
    }
    if (low > high) {
        low = 0;
        high = 1;
    } else if (low === high) {
        const room = Math.abs(low) / 10 || 1;
        low -= room;
        high += room;
    }
    const values = ticksOf(low, high, Math.max(2, Math.floor(height / 40)), drawing.format);
    low = Math.min(low, values[0]);
    high = Math.max(high, values[values.length - 1]);
    const labels = values.map(value => write(value, drawing));

    const measure = measurer(state.surface);
    const left = Math.ceil(Math.max(0, ...labels.map(measure))) + 8;
    const plot = {
        left, top: Margin.top,
        width: Math.max(0, width - left - Margin.right),
        height: Math.max(0, height - Margin.top - Margin.bottom)
    };
    const span = drawing.to - drawing.from;
    const x = at => plot.left + (span > 0 ? (at - drawing.from) / span : 0) * plot.width;
    const y = value => plot.top + (high - value) / (high - low) * plot.height;

    const svg = element("svg", { width, height, class: "line-chart-svg", style: "display: block; overflow: visible" });
    const axes = element("g", { class: "line-chart-axes", stroke: "currentColor", "stroke-opacity": 0.2, fill: "currentColor" }, svg);
    values.forEach((value, index) => {
        element("line", { x1: plot.left, x2: plot.left + plot.width, y1: y(value), y2: y(value) }, axes);
        element("text", {
            x: plot.left - 6, y: y(value), "text-anchor": "end", "dominant-baseline": "middle", stroke: "none", "fill-opacity": 0.8
        }, axes).textContent = labels[index];
    });
    for (const tick of timeTicksOf(drawing, plot.width)) {
        element("line", { x1: x(tick.at), x2: x(tick.at), y1: plot.top + plot.height, y2: plot.top + plot.height + 4 }, axes);
        element("text", {
            x: x(tick.at), y: height - 4, "text-anchor": "middle", stroke: "none", "fill-opacity": 0.8
        }, axes).textContent = tick.text;
    }

    const marks = element("g", { class: "line-chart-marks-drawn" }, svg);
    for (const mark of drawing.marks) {
        const paint = `var(${mark.role}, currentColor)`;
        if (mark.end === null) {
            element("line", {
                x1: x(mark.at), x2: x(mark.at), y1: plot.top, y2: plot.top + plot.height, style: `stroke: ${paint}`
            }, marks);
        } else {
            element("rect", {
                x: x(mark.at), y: plot.top, width: Math.max(1, x(mark.end) - x(mark.at)), height: plot.height,
                style: `fill: ${paint}; fill-opacity: 0.15`
            }, marks);
        }
    }
    for (const guide of drawing.guides) {
        element("line", {
            class: "line-chart-guide-line", x1: plot.left, x2: plot.left + plot.width, y1: y(guide.value), y2: y(guide.value),
            stroke: "currentColor", "stroke-dasharray": "2 3"
        }, svg);
    }
    for (const { series, place } of shown) {
        if (series.values.length === 0) continue;
        const path = series.at.map((at, index) => `${index ? "L" : "M"}${x(at).toFixed(1)},${y(series.values[index]).toFixed(1)}`);
        element("path", {
            class: `line-chart-line line-chart-series-${(place % Colours) + 1}`, d: path.join(""), fill: "none",
            stroke: "currentColor", "stroke-width": 1.5, "stroke-linejoin": "round",
            "stroke-dasharray": series.dashed ? "5 3" : null
        }, svg);
    }
    state.surface.replaceChildren(svg);
    place(state, plot);
}

// The plot's place is reported against the marks' overlay, the box the diamonds are placed in.
function place(state, plot) {
    const surface = state.surface.getBoundingClientRect();
    const overlay = state.marks.getBoundingClientRect();
    const left = surface.left - overlay.left + plot.left, top = surface.top - overlay.top + plot.top;
    const placed = `${left} ${top} ${plot.width}`;
    if (placed === state.placed) return;
    state.placed = placed;
    state.self.invokeMethodAsync("Placed", left, top, plot.width);
}

function element(name, attributes, parent) {
    const made = document.createElementNS(SVG, name);
    for (const [key, value] of Object.entries(attributes)) {
        if (value !== null && value !== undefined) made.setAttribute(key, value);
    }
    parent?.appendChild(made);
    return made;
}

function measurer(surface) {
    const context = document.createElement("canvas").getContext("2d");
    context.font = getComputedStyle(surface).font;
    return text => context.measureText(text).width;
}

// Round steps of 1, 2 or 5 times a power of ten; bytes step in the binary unit of the largest value.
function ticksOf(low, high, count, format) {
    const largest = Math.max(Math.abs(low), Math.abs(high));
    const unit = format === "bytes" && largest >= 1024
        ? 1024 ** Math.min(Units.length - 1, Math.floor(Math.log(largest) / Math.log(1024)))
        : 1;
    const raw = (high - low) / unit / count;
    const power = 10 ** Math.floor(Math.log10(raw));
    const step = [1, 2, 5, 10].map(each => each * power).find(each => each >= raw) * unit;
    const first = Math.floor(low / step), last = Math.ceil(high / step);
    const ticks = [];
    for (let index = first; index <= last; index++) ticks.push(index * step);
    return ticks;
}

// The same writing as ChartValueWriter on the server.
function write(value, drawing) {
    switch (drawing.format) {
        case "percent":
            return grouped(value * 100, 1, drawing) + "%";
        case "cores":
            return value === 0 ? "0" : Math.abs(value) < 1000 ? grouped(value, 0, drawing) + "m" : grouped(value / 1000, 2, drawing);
        case "bytes": {
            let scaled = Math.abs(value), unit = 0;
            while (scaled >= 1024 && unit < Units.length - 1) {
                scaled /= 1024;
                unit++;
            }
            return grouped(Math.sign(value) * scaled, unit === 0 ? 0 : 1, drawing) + " " + Units[unit];
        }
        case "perSecond":
            return grouped(value, 2, drawing) + "/s";
        default:
            return grouped(value, 2, drawing);
    }
}

function grouped(value, decimals, drawing) {
    const [whole, fraction = ""] = Math.abs(value).toFixed(decimals).split(".");
    const kept = fraction.replace(/0+$/, "");
    const sign = value < 0 && (whole !== "0" || kept) ? "-" : "";
    return sign + whole.replace(/\B(?=(\d{3})+(?!\d))/g, drawing.group) + (kept ? drawing.decimal + kept : "");
}

// Ticks on round clock times of the drawing's zone, written in its culture.
function timeTicksOf(drawing, width) {
    const span = drawing.to - drawing.from;
    if (!(span > 0) || width <= 0) return [];
    const most = Math.max(1, Math.floor(width / 90));
    const step = Steps.find(each => span / each <= most) ?? Steps[Steps.length - 1];
    const zone = drawing.timeZone ?? undefined;
    const format = new Intl.DateTimeFormat(drawing.culture || undefined, step < Day
        ? { hour: "2-digit", minute: "2-digit", timeZone: zone }
        : { month: "short", day: "numeric", timeZone: zone });
    const offset = offsetOf(drawing.from, zone);
    const ticks = [];
    for (let at = Math.ceil((drawing.from + offset) / step) * step - offset; at <= drawing.to; at += step) {
        ticks.push({ at, text: format.format(new Date(at * 1000)) });
    }
    return ticks;
}

// How many seconds the zone is ahead of UTC at the given unix second.
function offsetOf(at, zone) {
    const parts = {};
    for (const part of new Intl.DateTimeFormat("en-US", {
        timeZone: zone, hourCycle: "h23", year: "numeric", month: "numeric", day: "numeric",
        hour: "numeric", minute: "numeric", second: "numeric"
    }).formatToParts(new Date(Math.floor(at) * 1000))) {
        parts[part.type] = Number(part.value);
    }
    return Date.UTC(parts.year, parts.month - 1, parts.day, parts.hour % 24, parts.minute, parts.second) / 1000 - Math.floor(at);
}
