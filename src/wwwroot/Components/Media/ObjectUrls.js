// Hands bytes from .NET to an element through an object URL, one URL per element at a time.

const urls = new WeakMap();

function revoke(element) {
    const url = urls.get(element);
    if (url) {
        URL.revokeObjectURL(url);
        urls.delete(element);
    }
}

// Reads the stream before returning, since .NET disposes of it once the call is answered.
export async function show(element, stream, type) {
    const bytes = await stream.arrayBuffer();
    const url = URL.createObjectURL(new Blob([bytes], { type }));
    revoke(element);
    urls.set(element, url);
    element.src = url;
}

export function clear(element) {
    revoke(element);
    element.src = "about:blank";
}

export function release(element) {
    revoke(element);
}
