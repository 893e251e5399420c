// What the terminal's script (wwwroot/Components/Terminals/Terminal.js) uses of xterm.js, bundled at build time
// into wwwroot/lib/xterm.js.
export { Terminal } from '@xterm/xterm';
export { FitAddon } from '@xterm/addon-fit';
