// What the editor's script (wwwroot/Components/Editor/CodeEditor.js) uses of CodeMirror, bundled at build time
// into wwwroot/lib/codemirror.js.
export { Annotation, Compartment, EditorSelection, EditorState, Prec, RangeSet, StateEffect, StateField, Transaction } from '@codemirror/state';
export { Decoration, EditorView, GutterMarker, WidgetType, drawSelection, gutter, highlightSpecialChars, hoverTooltip, keymap, lineNumbers, showTooltip } from '@codemirror/view';
export { defaultKeymap, history, historyKeymap } from '@codemirror/commands';
export { codeFolding, defaultHighlightStyle, ensureSyntaxTree, foldEffect, foldGutter, foldKeymap, foldable, syntaxHighlighting } from '@codemirror/language';
export { RegExpCursor, SearchCursor } from '@codemirror/search';
export { autocompletion } from '@codemirror/autocomplete';
export { forEachDiagnostic, setDiagnostics, setDiagnosticsEffect } from '@codemirror/lint';
export { MergeView, goToNextChunk, goToPreviousChunk } from '@codemirror/merge';
export { json } from '@codemirror/lang-json';
export { showMinimap } from '@replit/codemirror-minimap';
