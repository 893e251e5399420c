// The dropdowns' script: the keys a box or button keeps from the browser, and the option list
// placed against its anchor.

const Margin = 8;
const LineHeight = 24;

const kept = new WeakMap();
const placed = new WeakMap();

const isText = element => element instanceof HTMLInputElement || element instanceof HTMLTextAreaElement;

/** Keeps the browser from scrolling, moving the caret or clicking on the keys the dropdown handles. */
export function keep(element) {
	if (!element || kept.has(element)) return;
	let swallowed = false;
	const down = event => {
		swallowed = false;
		if (event.key === "ArrowUp" || event.key === "ArrowDown") {
			event.preventDefault();
			return;
		}
		if ((event.key !== " " && event.key !== "Enter") || isText(element)) return;
		// A button open on its list chooses with these keys; its own click would open it again.
		if (element instanceof HTMLButtonElement && element.getAttribute("aria-expanded") !== "true") return;
		event.preventDefault();
		swallowed = event.key === " ";
	};
	// A button clicks on the release of the space bar.
	const up = event => {
		if (event.key === " " && swallowed) event.preventDefault();
		swallowed = false;
	};
	element.addEventListener("keydown", down);
	element.addEventListener("keyup", up);
	kept.set(element, { down, up });
}

export function release(element) {
	const state = element && kept.get(element);
	if (!state) return;
	element.removeEventListener("keydown", state.down);
	element.removeEventListener("keyup", state.up);
	kept.delete(element);
}

/** Places the list under its anchor, or above it where there is more room, and keeps it there. */
export function place(anchor, list) {
	if (!anchor || !list || placed.has(list)) return;
	const most = parseFloat(getComputedStyle(list).maxHeight) || Infinity;
	const state = { resized: false };

	const lay = () => {
		const box = anchor.getBoundingClientRect();
		const below = innerHeight - box.bottom - Margin;
		const above = box.top - Margin;
		list.style.minWidth = `${box.width}px`;
		if (!state.resized) list.style.maxHeight = `${Math.max(LineHeight, Math.min(most, Math.max(below, above)))}px`;
		const height = list.offsetHeight;
		const top = height <= below || below >= above ? box.bottom : box.top - height;
		const left = Math.max(Margin, Math.min(box.left, innerWidth - list.offsetWidth - Margin));
		list.style.top = `${Math.max(0, top)}px`;
		list.style.left = `${left}px`;
	};

	// The active option is named by the anchor, or by the input inside it.
	const reveal = () => {
		const named = anchor.getAttribute("aria-activedescendant")
			?? anchor.querySelector("[aria-activedescendant]")?.getAttribute("aria-activedescendant");
		const prefix = list.id + "-";
		if (!named || !named.startsWith(prefix)) return;
		const index = Number(named.slice(prefix.length));
		if (!Number.isInteger(index)) return;
		const line = document.getElementById(named);
		const top = line && list.contains(line) ? line.offsetTop : index * LineHeight;
		const room = list.clientHeight - (list.querySelector(".option-list-grip")?.offsetHeight ?? 0);
		if (top < list.scrollTop) list.scrollTop = top;
		else if (top + LineHeight > list.scrollTop + room) list.scrollTop = top + LineHeight - room;
	};

	const watching = new MutationObserver(reveal);
	watching.observe(anchor, { attributes: true, subtree: true, attributeFilter: ["aria-activedescendant"] });
	const sizes = new ResizeObserver(lay);
	sizes.observe(list);
	sizes.observe(anchor);
	addEventListener("scroll", lay, true);
	addEventListener("resize", lay);

	state.undo = () => {
		watching.disconnect();
		sizes.disconnect();
		removeEventListener("scroll", lay, true);
		removeEventListener("resize", lay);
	};

	const grip = list.querySelector(".popup-grip");
	if (grip) {
		const drag = event => {
			if (event.button !== 0) return;
			event.preventDefault();
			const from = { x: event.clientX, y: event.clientY, width: list.offsetWidth, height: list.offsetHeight };
			const move = moved => {
				state.resized = true;
				list.style.maxHeight = "none";
				list.style.width = `${Math.max(from.width + moved.clientX - from.x, 0)}px`;
				list.style.height = `${Math.max(from.height + moved.clientY - from.y, LineHeight)}px`;
			};
			const stop = () => {
				grip.removeEventListener("pointermove", move);
				grip.removeEventListener("pointerup", stop);
				grip.removeEventListener("pointercancel", stop);
			};
			grip.setPointerCapture(event.pointerId);
			grip.addEventListener("pointermove", move);
			grip.addEventListener("pointerup", stop);
			grip.addEventListener("pointercancel", stop);
		};
		grip.addEventListener("pointerdown", drag);
		const undo = state.undo;
		state.undo = () => { undo(); grip.removeEventListener("pointerdown", drag); };
	}

	placed.set(list, state);
	lay();
	reveal();
}

export function unplace(list) {
	const state = list && placed.get(list);
	if (!state) return;
	state.undo();
	placed.delete(list);
}
