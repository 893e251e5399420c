// The window of CodeEditor and CodeComparison: a CodeMirror editor kept in step with .NET.
// The text .NET holds and the text here are matched by a told count: it goes up by one for every
// change reported to .NET and for every write and append .NET sends, so each side can tell
// whether a change was worked out against the text the other one holds.
import {
	Annotation, Compartment, EditorSelection, EditorState, Prec, RangeSet, StateEffect, StateField, Transaction,
	Decoration, EditorView, GutterMarker, WidgetType, drawSelection, gutter, highlightSpecialChars, hoverTooltip,
	keymap, lineNumbers, showTooltip,
	defaultKeymap, history, historyKeymap,
	codeFolding, defaultHighlightStyle, ensureSyntaxTree, foldEffect, foldGutter, foldKeymap, foldable as foldableAt, syntaxHighlighting,
	RegExpCursor, SearchCursor,
	autocompletion,
	forEachDiagnostic, setDiagnostics, setDiagnosticsEffect,
	MergeView, goToNextChunk, goToPreviousChunk,
	json,
	showMinimap
} from '../../lib/codemirror.js';

/** Each editor, by its host element. */
const editors = new Map();
/** Each comparison, by its host element. */
const comparisons = new Map();
/** Marks the transactions .NET asked for, which are not reported back to it as changes. */
const fromDotnet = Annotation.define();

const setHints = StateEffect.define();
const setTextMarks = StateEffect.define();
const flash = StateEffect.define();
const redrawMatches = StateEffect.define();
const openProblem = StateEffect.define();

const languageOf = name => name === 'Json' ? json() : [];
const clamp = (value, least, most) => Math.min(Math.max(value, least), most);

/** A copy of a glyph the component drew for the window to use, or an empty one when there is none. */
function glyph(host, kind, state) {
	const drawn = host.querySelector(`[data-fold-glyphs] [${kind}="${state}"]`);
	const made = drawn ? drawn.cloneNode(true) : document.createElement('span');
	made.classList.add('code-editor-glyph');
	return made;
}

/** The offset of a 1-based line and column, kept inside the text. */
function offsetOf(doc, line, column) {
	if (line < 1) return 0;
	if (line > doc.lines) return doc.length;
	const at = doc.line(line);
	return clamp(at.from + column - 1, at.from, at.to);
}

function element(tag, className, text) {
	const made = document.createElement(tag);
	if (className) made.className = className;
	if (text != null) made.textContent = text;
	return made;
}

class HintWidget extends WidgetType {
	constructor(text) { super(); this.text = text; }
	eq(other) { return other.text === this.text; }
	toDOM() { return element('span', 'code-editor-hint', this.text); }
	ignoreEvent() { return true; }
}

class ProblemMarker extends GutterMarker {
	constructor(host, severity) { super(); this.host = host; this.severity = severity; }
	eq(other) { return other.severity === this.severity; }
	toDOM() { return glyph(this.host, 'data-problem-glyph', this.severity); }
}

/** What a problem's tooltip shows: its message, and arrows to the problems before and after it. */
function problemContent(host, diagnostic) {
	const box = element('div', 'code-editor-problem');
	box.append(element('span', 'code-editor-problem-message', diagnostic.message));
	for (const [way, go] of [['up', previousProblem], ['down', nextProblem]]) {
		const button = element('button', 'code-editor-problem-' + way);
		button.type = 'button';
		button.append(glyph(host, 'data-problem-glyph', `arrow-${way}-${diagnostic.severity}`));
		button.addEventListener('click', () => go(host));
		box.append(button);
	}
	return box;
}

/** What a documentation tooltip shows: { header, hint, text, style } with style 1 for information. */
function documentation(found) {
	const box = element('div', 'code-editor-documentation');
	box.append(element('div', 'code-editor-documentation-header', found.header));
	if (found.hint) box.append(element('div', 'code-editor-documentation-hint', found.hint));
	if (found.text) box.append(element('div', 'code-editor-documentation-text' + (found.style === 1 ? ' code-editor-documentation-info' : ''), found.text));
	return box;
}

/** What a mark's hover card shows: { title, lines: [{ text, monospace }], action }. */
function markCard(ed, hint) {
	const box = element('div', 'code-editor-mark');
	box.append(element('div', 'code-editor-mark-title', hint.title));
	for (const line of hint.lines ?? []) box.append(element('div', line.monospace ? 'code-editor-mark-line code-editor-mark-monospace' : 'code-editor-mark-line', line.text));
	if (hint.action) {
		const button = element('button', 'code-editor-mark-action', hint.action);
		button.type = 'button';
		button.addEventListener('click', () => ed.dotnet.invokeMethodAsync('Act'));
		box.append(button);
	}
	return box;
}

/** The case of what was found, put on the replacement: all upper, all lower, or a capital first. */
function caseLike(found, text) {
	if (found.toUpperCase() === found && found.toLowerCase() !== found) return text.toUpperCase();
	if (found.toLowerCase() === found && found.toUpperCase() !== found) return text.toLowerCase();
	const first = found[0];
	if (first.toUpperCase() === first && first.toLowerCase() !== first && found.slice(1).toLowerCase() === found.slice(1))
		return text.charAt(0).toUpperCase() + text.slice(1);
	return text;
}

/** The replacement for a match, with $&, $1 and $<name> filled in from a pattern's match. */
function replacementOf(ed, match, replacement, preserveCase) {
	const found = ed.view.state.sliceDoc(match.from, match.to);
	const text = !match.groups ? replacement : replacement.replace(/\$(\$|&|\d{1,2}|<([^>]*)>)/g, (all, token, name) =>
		token === '$' ? '$' : token === '&' ? found : name !== undefined ? match.groups.groups?.[name] ?? '' : match.groups[+token] ?? all);
	return preserveCase ? caseLike(found, text) : text;
}

/** Finds the matches of the search in the text, keeping the exclusions and the current match where they were. */
function findMatches(ed, doc, changes) {
	const search = ed.search;
	const excluded = new Set();
	for (const range of search.excluded) {
		const from = changes ? changes.mapPos(range.from, 1) : range.from;
		const to = changes ? changes.mapPos(range.to, -1) : range.to;
		if (to > from) excluded.add(from + ':' + to);
	}
	const current = search.matches[search.current];
	const near = current ? (changes ? changes.mapPos(current.from) : current.from) : null;
	search.matches = [];
	search.invalid = false;
	let cursor;
	try {
		cursor = search.regex
			? new RegExpCursor(doc, search.text, { ignoreCase: !search.matchCase }, 0, doc.length)
			: new SearchCursor(doc, search.text, 0, doc.length, search.matchCase ? undefined : text => text.toLowerCase());
	} catch {
		search.invalid = true;
		search.current = -1;
		search.excluded = [];
		return;
	}
	while (!cursor.next().done) {
		const { from, to, match } = cursor.value;
		if (to > from) search.matches.push({ from, to, groups: search.regex ? match : null, excluded: excluded.has(from + ':' + to) });
	}
	search.excluded = search.matches.filter(match => match.excluded).map(({ from, to }) => ({ from, to }));
	search.current = near === null ? -1 : firstFrom(search.matches, near);
}

/** The index of the first match at or after an offset, wrapping to the first; -1 without matches. */
function firstFrom(matches, offset) {
	if (!matches.length) return -1;
	const at = matches.findIndex(match => match.from >= offset);
	return at < 0 ? 0 : at;
}

function matchMarks(ed) {
	const search = ed.search;
	if (!search) return Decoration.none;
	return Decoration.set(search.matches.map((match, index) => Decoration.mark({
		class: 'code-editor-match' + (match.excluded ? ' code-editor-match-excluded' : '') + (index === search.current ? ' code-editor-match-current' : '')
	}).range(match.from, match.to)));
}

/** What the search found, as SearchMatches reads it. */
function summary(ed) {
	const search = ed.search;
	const undoable = ed.replacedAll?.doc === ed.view.state.doc;
	if (!search) return { total: 0, current: 0, invalid: false, replaceAllUndoable: undoable };
	const current = search.matches[search.current];
	return {
		total: search.matches.length,
		current: current ? search.current + 1 : 0,
		invalid: search.invalid,
		excluded: search.excluded.length,
		currentExcluded: current?.excluded ?? false,
		replaceAllUndoable: undoable
	};
}

/** Makes a match the current one: selects it and brings it into view. */
function choose(ed, index) {
	const search = ed.search;
	search.current = index;
	const match = search.matches[index];
	ed.view.dispatch({
		selection: match ? EditorSelection.single(match.from, match.to) : undefined,
		effects: [redrawMatches.of(null), ...(match ? [EditorView.scrollIntoView(match.from, { y: 'center' })] : [])]
	});
	return summary(ed);
}

/** Runs changes the window makes for the search itself, without telling .NET what was found in between. */
function quietly(ed, change) {
	ed.quiet = true;
	try { change(); }
	finally { ed.quiet = false; }
}

/** Folds the JSON values whose keys are among the folded names. */
function foldNamed(ed) {
	if (!ed.folded.length) return;
	const state = ed.view.state;
	ensureSyntaxTree(state, state.doc.length, 200);
	const effects = [];
	for (let number = 1; number <= state.doc.lines; number++) {
		const line = state.doc.line(number);
		const key = /^\s*"((?:[^"\\]|\\.)*)"\s*:/.exec(line.text);
		const range = key && ed.folded.includes(key[1]) ? foldableAt(state, line.from, line.to) : null;
		if (range) effects.push(foldEffect.of(range));
	}
	if (effects.length) ed.view.dispatch({ effects });
}

/** Tells .NET once the end of the text comes into the rendered part of the window, and again only after it left or text was appended. */
function watchEnd(ed) {
	if (!ed.assists.endsInView) return;
	const view = ed.view;
	if (view.viewport.to < view.state.doc.length) ed.endArmed = true;
	else if (ed.endArmed) {
		ed.endArmed = false;
		ed.dotnet.invokeMethodAsync('EndInView');
	}
}

function foldingOf(ed, on) {
	if (!on) return [];
	const marker = open => {
		const made = glyph(ed.host, 'data-fold-glyph', open ? 'open' : 'folded');
		made.title = ed.phrases[open ? 'Fold line' : 'Unfold line'] ?? '';
		return made;
	};
	return [codeFolding(), foldGutter({ markerDOM: marker }), keymap.of(foldKeymap)];
}

const minimapOf = on => on ? showMinimap.of({ create: () => ({ dom: document.createElement('div') }), displayText: 'blocks', showOverlay: 'always' }) : [];
const nameOf = label => EditorView.contentAttributes.of({ 'aria-label': label });
const invalidOf = invalid => EditorView.contentAttributes.of(invalid ? { 'aria-invalid': 'true' } : {});

/** The fields and views of one editor that need to reach its state in this script. */
function fieldsOf(ed) {
	const hints = StateField.define({
		create: () => Decoration.none,
		update(value, tr) {
			for (const effect of tr.effects) if (effect.is(setHints)) return effect.value;
			return value.map(tr.changes);
		},
		provide: field => EditorView.decorations.from(field)
	});
	const textMarks = StateField.define({
		create: () => Decoration.none,
		update(value, tr) {
			for (const effect of tr.effects) if (effect.is(setTextMarks)) return effect.value;
			return value.map(tr.changes);
		},
		provide: field => EditorView.decorations.from(field)
	});
	const flashed = StateField.define({
		create: () => Decoration.none,
		update(value, tr) {
			value = value.map(tr.changes);
			for (const effect of tr.effects) {
				if (!effect.is(flash)) continue;
				value = effect.value.add
					? value.update({ add: effect.value.add, sort: true })
					: value.update({ filter: (from, to, decoration) => decoration.spec.flash !== effect.value.remove });
			}
			return value;
		},
		provide: field => EditorView.decorations.from(field)
	});
	// The matches are found again in the new text whenever it changes while a search is open.
	const matches = StateField.define({
		create: () => Decoration.none,
		update(value, tr) {
			if (tr.docChanged && ed.search) {
				findMatches(ed, tr.newDoc, tr.changes);
				return matchMarks(ed);
			}
			for (const effect of tr.effects) if (effect.is(redrawMatches)) return matchMarks(ed);
			return value.map(tr.changes);
		},
		provide: field => EditorView.decorations.from(field)
	});
	const problemMarkers = StateField.define({
		create: () => RangeSet.empty,
		update(value, tr) {
			for (const effect of tr.effects) {
				if (!effect.is(setDiagnosticsEffect)) continue;
				const worst = new Map();
				for (const found of effect.value) {
					if (found.severity !== 'error' && found.severity !== 'warning') continue;
					const line = tr.newDoc.lineAt(clamp(found.from, 0, tr.newDoc.length)).from;
					if (worst.get(line) !== 'error') worst.set(line, found.severity);
				}
				return RangeSet.of([...worst].map(([line, severity]) => new ProblemMarker(ed.host, severity).range(line)), true);
			}
			return value.map(tr.changes);
		}
	});
	// The tooltip of the problem moved to, open until the text or the selection changes otherwise.
	const problemTip = StateField.define({
		create: () => null,
		update(value, tr) {
			for (const effect of tr.effects) if (effect.is(openProblem)) return effect.value;
			return tr.docChanged || tr.selection && !tr.selection.eq(tr.startState.selection) ? null : value;
		},
		provide: field => showTooltip.from(field)
	});
	ed.textMarks = textMarks;
	ed.problemTip = problemTip;
	return [hints, textMarks, flashed, matches, problemMarkers, problemTip,
		gutter({ class: 'code-editor-problems', markers: view => view.state.field(problemMarkers) }),
		EditorView.updateListener.of(update => changed(ed, update))];
}

/** Tells .NET what the reader changed, the search what it now finds, and the end watch where the view is. */
function changed(ed, update) {
	if (update.docChanged) {
		if (!update.transactions.some(tr => tr.annotation(fromDotnet))) {
			const changes = [];
			update.changes.iterChanges((fromA, toA, fromB, toB, inserted) => changes.push([fromA, toA, inserted.toString()]));
			ed.dotnet.invokeMethodAsync('Changed', changes, ed.told++);
		}
		if (ed.search && !ed.quiet) ed.dotnet.invokeMethodAsync('Found', summary(ed));
	}
	if (ed.assists.completes && !ed.view.dom.querySelector('.code-editor-completion-footer')) {
		ed.view.dom.querySelector('.cm-tooltip-autocomplete')?.append(element('div', 'code-editor-completion-footer', ed.phrases['Completion footer']));
	}
	if (update.docChanged || update.viewportChanged) watchEnd(ed);
}

function assistsOf(ed) {
	const hovers = [];
	if (ed.assists.documents) hovers.push(hoverTooltip(async (view, pos, side) => {
		const at = clamp(side < 0 ? pos - 1 : pos, 0, view.state.doc.length);
		const line = view.state.doc.lineAt(at);
		const found = await ed.dotnet.invokeMethodAsync('Describe', line.number, at - line.from + 1);
		return found ? { pos, above: true, create: () => ({ dom: documentation(found) }) } : null;
	}));
	if (ed.assists.marks) hovers.push(hoverTooltip(async (view, pos) => {
		let hit = null;
		view.state.field(ed.textMarks).between(pos, pos, (from, to, mark) => { hit = { from, to, tone: mark.spec.tone }; });
		if (!hit) return null;
		const hint = await ed.dotnet.invokeMethodAsync('DescribeMark', hit.from, hit.to - hit.from, hit.tone);
		return hint ? { pos: hit.from, end: hit.to, above: true, create: () => ({ dom: markCard(ed, hint) }) } : null;
	}));
	if (ed.assists.completes) hovers.push(autocompletion({
		icons: false,
		addToOptions: [{ position: 20, render: option => glyph(ed.host, 'data-completion-glyph', option.type) }],
		override: [async context => {
			const line = context.state.doc.lineAt(context.pos);
			const found = await ed.dotnet.invokeMethodAsync('Complete', line.number, context.pos - line.from + 1);
			if (!found || context.aborted) return null;
			// The completion's column counts from zero within its line.
			const start = found.line >= 1 && found.line <= context.state.doc.lines ? context.state.doc.line(found.line) : line;
			return {
				from: clamp(start.from + found.column, start.from, context.pos),
				options: found.options.map(option => ({ label: option.label, apply: option.insert, detail: option.detail ?? undefined, type: option.isValue ? 'value' : 'field' }))
			};
		}]
	}));
	return hovers;
}

function shortcutsOf(ed) {
	const call = (name, ...args) => () => { ed.dotnet.invokeMethodAsync(name, ...args); return true; };
	const selected = name => () => { ed.dotnet.invokeMethodAsync(name, selectedPiece(ed.host)); return true; };
	const keys = [{ key: 'Mod-Enter', run: call('Submit') }, { key: 'Mod-s', run: call('Save') }];
	// Escape closes the tooltip of a problem moved to, when one is open.
	keys.push({ key: 'Escape', run: view => view.state.field(ed.problemTip) ? (view.dispatch({ effects: openProblem.of(null) }), true) : false });
	if (ed.assists.formats) keys.push({ key: 'Mod-Alt-l', run: call('Format') });
	if (ed.assists.compares) keys.push({ key: 'Mod-d', run: call('Compare') });
	if (ed.assists.finds) keys.push({ key: 'Mod-f', run: selected('Find') });
	if (ed.assists.replaces) keys.push({ key: 'Mod-r', run: selected('Replace') });
	return Prec.high(keymap.of(keys));
}

/** Makes the editor in the host with its text, or with the first part of it while loading. */
export function mount(host, text, language, label, readOnly, invalid, selFrom, selTo, isMac, phrases, dotnet, folded, assists, minimap, foldable, loading) {
	const ed = {
		host, dotnet, assists, phrases, folded: folded ?? [], told: 0, pending: [], loading,
		language: new Compartment(), readOnly: new Compartment(), invalid: new Compartment(), name: new Compartment(),
		minimap: new Compartment(), folding: new Compartment(),
		search: null, quiet: false, replacedAll: null, flashes: 0, endArmed: true, batches: {}
	};
	const length = text.length;
	const selection = selFrom == null ? undefined : EditorSelection.single(clamp(selFrom, 0, length), clamp(selTo ?? selFrom, 0, length));
	const state = EditorState.create({
		doc: text,
		selection,
		extensions: [
			lineNumbers(), ed.folding.of(foldingOf(ed, foldable)), highlightSpecialChars(), history(), drawSelection(),
			syntaxHighlighting(defaultHighlightStyle, { fallback: true }),
			ed.language.of(languageOf(language)), ed.readOnly.of(EditorState.readOnly.of(readOnly)),
			ed.name.of(nameOf(label)), ed.invalid.of(invalidOf(invalid)), ed.minimap.of(minimapOf(minimap)),
			EditorState.phrases.of(phrases), shortcutsOf(ed), keymap.of([...defaultKeymap, ...historyKeymap]),
			fieldsOf(ed), assistsOf(ed)
		]
	});
	ed.view = new EditorView({ state, parent: host, scrollTo: selection ? EditorView.scrollIntoView(selection.main.from, { y: 'center' }) : undefined });
	editors.set(host, ed);
	if (!loading) foldNamed(ed);
	watchEnd(ed);
}

/** Keeps a part of a long text until it is put in by loaded or rewrite. */
export function receive(host, part) {
	editors.get(host)?.pending.push(part);
}

/** Puts the rest of a long text, received in parts, after the first part it was mounted with. */
export function loaded(host) {
	const ed = editors.get(host);
	if (!ed) return;
	const rest = ed.pending.join('');
	ed.pending = [];
	ed.loading = false;
	ed.view.dispatch({ changes: { from: ed.view.state.doc.length, insert: rest }, annotations: [fromDotnet.of(true), Transaction.addToHistory.of(false)] });
	foldNamed(ed);
}

/** Makes the text received in parts the whole text, after a write that could not be applied. */
export function rewrite(host) {
	const ed = editors.get(host);
	if (!ed) return;
	const text = ed.pending.join('');
	ed.pending = [];
	ed.view.dispatch({ changes: { from: 0, to: ed.view.state.doc.length, insert: text }, annotations: fromDotnet.of(true) });
}

/**
 * Applies [[from, to, insert], ...] worked out against the text at the told count; answers true when the
 * text here is no longer that text, so the whole text is to follow through receive and rewrite.
 */
export function write(host, changes, told) {
	const ed = editors.get(host);
	if (!ed) return true;
	const fits = told === ed.told;
	ed.told++;
	const length = ed.view.state.doc.length;
	if (!fits || changes.some(([from, to]) => from > to || to > length)) return true;
	ed.view.dispatch({ changes: changes.map(([from, to, insert]) => ({ from, to, insert })), annotations: fromDotnet.of(true) });
	return false;
}

/** Appends text at the end, following the end when the reader was at it. */
export function append(host, text, told) {
	const ed = editors.get(host);
	if (!ed) return;
	ed.told++;
	const view = ed.view;
	const scroller = view.scrollDOM;
	const atEnd = scroller.scrollTop + scroller.clientHeight >= scroller.scrollHeight - 4;
	const end = view.state.doc.length;
	ed.endArmed = true;
	view.dispatch({
		changes: { from: end, insert: text },
		annotations: [fromDotnet.of(true), Transaction.addToHistory.of(false)],
		effects: atEnd && !ed.assists.endsInView ? EditorView.scrollIntoView(end + text.length, { y: 'end' }) : []
	});
}

const reconfigure = (host, part, extension) => {
	const ed = editors.get(host);
	ed?.view.dispatch({ effects: ed[part].reconfigure(extension(ed)) });
};
export const speak = (host, language) => reconfigure(host, 'language', () => languageOf(language));
/** Makes the editor read-only when true. */
export const edit = (host, readOnly) => reconfigure(host, 'readOnly', () => EditorState.readOnly.of(readOnly));
export const mark = (host, invalid) => reconfigure(host, 'invalid', () => invalidOf(invalid));
export const name = (host, label) => reconfigure(host, 'name', () => nameOf(label));
export const map = (host, minimap) => reconfigure(host, 'minimap', () => minimapOf(minimap));
export const foldable = (host, on) => reconfigure(host, 'folding', ed => foldingOf(ed, on));

/** Gathers the batches of a long list; answers the whole list once its last batch is in. */
function gathered(ed, kind, items, from, total) {
	if (from === undefined) return items;
	if (from === 0) ed.batches[kind] = [];
	const all = ed.batches[kind] ?? [];
	for (const item of items) all.push(item);
	if (all.length < total) return null;
	delete ed.batches[kind];
	return all;
}

/** Underlines the problems: [{ line, column, endLine, endColumn, severity, message }], 1-based. */
export function problems(host, items, from, total) {
	const ed = editors.get(host);
	const all = ed && gathered(ed, 'problems', items, from, total);
	if (!all) return;
	const state = ed.view.state;
	const diagnostics = all.map(problem => {
		const start = offsetOf(state.doc, problem.line, problem.column);
		const diagnostic = {
			from: start,
			to: Math.max(start, offsetOf(state.doc, problem.endLine, problem.endColumn)),
			severity: problem.severity,
			message: problem.message
		};
		diagnostic.renderMessage = () => problemContent(host, diagnostic);
		return diagnostic;
	}).sort((a, b) => a.from - b.from);
	ed.view.dispatch(setDiagnostics(state, diagnostics));
}

/** Writes the hints at the end of their lines: [{ line, text }]. */
export function hints(host, items, from, total) {
	const ed = editors.get(host);
	const all = ed && gathered(ed, 'hints', items, from, total);
	if (!all) return;
	const doc = ed.view.state.doc;
	const widgets = all.filter(hint => hint.line >= 1 && hint.line <= doc.lines)
		.map(hint => Decoration.widget({ widget: new HintWidget(hint.text), side: 1 }).range(doc.line(hint.line).to));
	ed.view.dispatch({ effects: setHints.of(Decoration.set(widgets, true)) });
}

/** Marks the ranges [[start, length, tone], ...] found in the text at the told count, if it is still that text. */
export function textMarks(host, pieces, told) {
	const ed = editors.get(host);
	if (!ed || told !== ed.told) return;
	const length = ed.view.state.doc.length;
	const ranges = pieces.filter(([start, size]) => size > 0 && start >= 0 && start + size <= length)
		.map(([start, size, tone]) => Decoration.mark({ class: 'code-editor-text-mark code-editor-text-mark-' + tone.toLowerCase(), tone }).range(start, start + size));
	ed.view.dispatch({ effects: setTextMarks.of(Decoration.set(ranges, true)) });
}

/** Highlights the 1-based lines for a while; the promise settles when they are no longer highlighted. */
export function flashLines(host, lines, ms = 2000) {
	const ed = editors.get(host);
	if (!ed) return;
	const doc = ed.view.state.doc;
	const id = ++ed.flashes;
	const add = [...new Set(lines)].filter(line => line >= 1 && line <= doc.lines).sort((a, b) => a - b)
		.map(line => Decoration.line({ class: 'code-editor-flash', flash: id }).range(doc.line(line).from));
	ed.view.dispatch({ effects: flash.of({ add }) });
	return new Promise(resolve => setTimeout(() => {
		if (editors.get(host) === ed) ed.view.dispatch({ effects: flash.of({ remove: id }) });
		resolve();
	}, ms));
}

export function focus(host) {
	editors.get(host)?.view.focus();
}

/** Measures the window again, as its size may have changed, and keeps the selection in view. */
export function settle(host) {
	const view = editors.get(host)?.view;
	if (!view) return;
	view.requestMeasure();
	view.dispatch({ effects: EditorView.scrollIntoView(view.state.selection.main.head, { y: 'nearest' }) });
}

/** Moves to the problem after or before the selection, wrapping around, and opens its tooltip. */
function goToProblem(host, forward) {
	const ed = editors.get(host);
	if (!ed) return;
	const view = ed.view;
	const found = [];
	forEachDiagnostic(view.state, (diagnostic, from) => found.push({ diagnostic, from }));
	if (!found.length) return;
	found.sort((a, b) => a.from - b.from);
	const head = view.state.selection.main.head;
	const target = forward
		? found.find(problem => problem.from > head) ?? found[0]
		: found.findLast(problem => problem.from < head) ?? found[found.length - 1];
	view.focus();
	view.dispatch({
		selection: { anchor: target.from },
		effects: [
			EditorView.scrollIntoView(target.from, { y: 'center' }),
			openProblem.of({ pos: target.from, above: false, create: () => ({ dom: problemContent(host, target.diagnostic) }) })
		]
	});
}
export const nextProblem = host => goToProblem(host, true);
export const previousProblem = host => goToProblem(host, false);

/** The selected text, to search for. */
export function selectedPiece(host) {
	const view = editors.get(host)?.view;
	if (!view) return '';
	const { from, to } = view.state.selection.main;
	return view.state.sliceDoc(from, to);
}

/** Finds the text (or pattern) and makes the first match from the selection on the current one. */
export function find(host, text, matchCase, regex) {
	const ed = editors.get(host);
	if (!ed) return null;
	if (!text) {
		ed.search = null;
		ed.view.dispatch({ effects: redrawMatches.of(null) });
		return summary(ed);
	}
	ed.search = { text, matchCase, regex, matches: [], current: -1, excluded: [], invalid: false };
	findMatches(ed, ed.view.state.doc, null);
	return choose(ed, firstFrom(ed.search.matches, ed.view.state.selection.main.from));
}

function step(host, by) {
	const ed = editors.get(host);
	if (!ed) return null;
	const search = ed.search;
	if (!search?.matches.length) return summary(ed);
	const count = search.matches.length;
	return choose(ed, ((search.current < 0 ? (by > 0 ? -1 : 0) : search.current) + by + count) % count);
}
export const next = host => step(host, 1);
export const previous = host => step(host, -1);

/** Takes the current match out of what replacing changes, or brings it back. */
export function exclude(host) {
	const ed = editors.get(host);
	const match = ed?.search?.matches[ed.search.current];
	if (!match) return ed ? summary(ed) : null;
	match.excluded = !match.excluded;
	ed.search.excluded = ed.search.matches.filter(each => each.excluded).map(({ from, to }) => ({ from, to }));
	ed.view.dispatch({ effects: redrawMatches.of(null) });
	return summary(ed);
}

/** Replaces the current match, unless it is excluded, and makes the next one current. */
export function replace(host, replacement, preserveCase) {
	const ed = editors.get(host);
	const match = ed?.search?.matches[ed.search.current];
	if (!match) return ed ? summary(ed) : null;
	let after = match.to;
	if (!match.excluded && !ed.view.state.readOnly) {
		const insert = replacementOf(ed, match, replacement, preserveCase);
		after = match.from + insert.length;
		quietly(ed, () => ed.view.dispatch({ changes: { from: match.from, to: match.to, insert }, userEvent: 'input.replace' }));
	}
	return choose(ed, firstFrom(ed.search.matches, after));
}

/** Replaces every match that is not excluded, as one change; answers how many it replaced. */
export function replaceAll(host, replacement, preserveCase) {
	const ed = editors.get(host);
	if (!ed?.search || ed.view.state.readOnly) return 0;
	const replaced = ed.search.matches.filter(match => !match.excluded);
	if (!replaced.length) return 0;
	const state = ed.view.state;
	const tr = state.update({
		changes: replaced.map(match => ({ from: match.from, to: match.to, insert: replacementOf(ed, match, replacement, preserveCase) })),
		userEvent: 'input.replace.all'
	});
	// Set before the change goes in, so the matches it reports say the replacing can be taken back.
	ed.replacedAll = { doc: tr.newDoc, undo: tr.changes.invert(state.doc) };
	ed.view.dispatch(tr);
	return replaced.length;
}

/** Takes back the last replace all, as long as the text has not changed since. */
export function undoReplaceAll(host) {
	const ed = editors.get(host);
	if (!ed) return null;
	const last = ed.replacedAll;
	ed.replacedAll = null;
	if (last?.doc === ed.view.state.doc) quietly(ed, () => ed.view.dispatch({ changes: last.undo, userEvent: 'undo' }));
	if (!ed.search) return summary(ed);
	return choose(ed, ed.search.current < 0 ? firstFrom(ed.search.matches, 0) : ed.search.current);
}

export function stopFinding(host) {
	const ed = editors.get(host);
	if (!ed) return;
	ed.search = null;
	ed.view.dispatch({ effects: redrawMatches.of(null) });
}

export function dispose(host) {
	const ed = editors.get(host);
	if (!ed) return;
	editors.delete(host);
	ed.view.destroy();
}

/** Shows Before and After side by side, read-only, with their differences; tells .NET how many changes there are. */
export function compare(host, before, after, language, beforeLabel, afterLabel, dotnet) {
	const side = (doc, label) => ({
		doc,
		extensions: [lineNumbers(), highlightSpecialChars(), syntaxHighlighting(defaultHighlightStyle, { fallback: true }),
			languageOf(language), EditorState.readOnly.of(true), nameOf(label)]
	});
	const labels = element('div', 'code-comparison-labels');
	labels.append(element('span', 'code-comparison-label', beforeLabel), element('span', 'code-comparison-label', afterLabel));
	host.append(labels);
	const view = new MergeView({ a: side(before, beforeLabel), b: side(after, afterLabel), parent: host, gutter: true });
	comparisons.set(host, { view, labels });
	dotnet.invokeMethodAsync('Compared', view.chunks.length);
}

function stepChange(host, command) {
	const view = comparisons.get(host)?.view.b;
	if (view) command({ state: view.state, dispatch: tr => view.dispatch(tr) });
}
export const nextChange = host => stepChange(host, goToNextChunk);
export const previousChange = host => stepChange(host, goToPreviousChunk);

export function uncompare(host) {
	const comparison = comparisons.get(host);
	if (!comparison) return;
	comparisons.delete(host);
	comparison.view.destroy();
	comparison.labels.remove();
}
