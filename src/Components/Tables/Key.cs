namespace Jalronor.Sdk.Ui.Components.Tables;

/// <summary>The keys a table answers, read through <see langword="nameof"/>, so their names are the names a browser gives them.</summary>
internal enum Key
{
    Shift,
    ArrowDown,
    ArrowUp,
    Home,
    End,
    A,
    Enter,
    Space,
    Escape,
    F10,
    ContextMenu
}
