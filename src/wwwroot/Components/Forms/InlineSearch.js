// The keyboard guard of InlineSearch: keeps the browser's own actions off the stepping keys, and
// closes the search on Escape without letting an outer dialog see the key.
const kept = new Map();

export function keep(root, dotnet) {
	release(root);
	const keys = event => {
		if (event.isComposing) return;
		const plain = !event.ctrlKey && !event.altKey && !event.metaKey;
		if (root.dataset.steps === 'true' && plain && (event.key === 'F3' || event.key === 'Enter')) {
			// Only the default is stopped, so the component still sees the key and steps.
			event.preventDefault();
		} else if (root.dataset.closes === 'true' && event.key === 'Escape') {
			// Swallowed whole: the component's own Escape handling never sees it, so the search closes once.
			event.preventDefault();
			event.stopPropagation();
			dotnet.invokeMethodAsync('Close');
		}
	};
	root.addEventListener('keydown', keys);
	kept.set(root, keys);
}

export function release(root) {
	const keys = kept.get(root);
	if (!keys) return;
	kept.delete(root);
	root.removeEventListener('keydown', keys);
}
