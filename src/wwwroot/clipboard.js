// Writes text to the system clipboard for Clipboard.WriteAsync.

/** Writes the text to the clipboard; answers whether it was written. */
export async function writeText(text) {
    try {
        await navigator.clipboard.writeText(text);
        return true;
    } catch {
        // Without the asynchronous clipboard (an insecure page, or no permission) the older copy
        // command is tried on a hidden text area.
        return copied(text);
    }
}

function copied(text) {
    const area = document.createElement("textarea");
    area.value = text;
    area.setAttribute("readonly", "");
    area.style.position = "fixed";
    area.style.opacity = "0";
    const focused = document.activeElement;
    document.body.append(area);
    area.select();
    try {
        return document.execCommand("copy");
    } catch {
        return false;
    } finally {
        area.remove();
        focused?.focus?.();
    }
}
