// The window of Terminal: xterm.js draws the bytes of the feed, and tells .NET what is typed and how
// many cells fit.
import { FitAddon, Terminal } from '../../lib/xterm.js';

/** Each terminal, by its host element. */
const terminals = new Map();

/** Opens the terminal in the host, fitted to it, with the copy and paste keys of the platform. */
export function mount(host, dotnet, label, isMac, scrollback = 5000) {
	const terminal = new Terminal({ scrollback });
	const fit = new FitAddon();
	terminal.loadAddon(fit);
	terminal.open(host);
	terminal.textarea?.setAttribute('aria-label', label);
	// Ctrl+C and Ctrl+V belong to the program on a PC, so copying and pasting there take Ctrl+Shift+C
	// and Ctrl+Shift+V; on a Mac, Cmd+C and Cmd+V are left to the browser's copy and paste.
	terminal.attachCustomKeyEventHandler(key => {
		if (key.type !== 'keydown') return true;
		const code = key.key.toLowerCase();
		if (isMac) return !(key.metaKey && (code === 'c' || code === 'v'));
		if (!key.ctrlKey || !key.shiftKey || (code !== 'c' && code !== 'v')) return true;
		if (code === 'c' && terminal.hasSelection()) navigator.clipboard?.writeText(terminal.getSelection());
		if (code === 'c') key.preventDefault();
		return false;
	});
	const typed = terminal.onData(data => dotnet.invokeMethodAsync('Typed', data));
	fit.fit();
	dotnet.invokeMethodAsync('Resized', terminal.cols, terminal.rows);
	const resized = terminal.onResize(size => dotnet.invokeMethodAsync('Resized', size.cols, size.rows));
	const observer = new ResizeObserver(() => fit.fit());
	observer.observe(host);
	terminals.set(host, { terminal, observer, typed, resized });
}

/** Draws the bytes (a Uint8Array); settles once xterm.js has parsed them. */
export function write(host, bytes) {
	const terminal = terminals.get(host)?.terminal;
	return terminal ? new Promise(resolve => terminal.write(bytes, resolve)) : undefined;
}

/** Clears the screen and the scrollback for a new feed, once what was written before it is drawn. */
export function reset(host) {
	const terminal = terminals.get(host)?.terminal;
	return terminal ? new Promise(resolve => terminal.write('', () => { terminal.reset(); resolve(); })) : undefined;
}

export function focus(host) {
	terminals.get(host)?.terminal.focus();
}

export function dispose(host) {
	const made = terminals.get(host);
	if (!made) return;
	terminals.delete(host);
	made.observer.disconnect();
	made.typed.dispose();
	made.resized.dispose();
	made.terminal.dispose();
}
