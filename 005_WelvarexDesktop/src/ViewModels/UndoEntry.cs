/*
 * Pairs a label with async delegates that undo and redo one action.
 */
namespace Welvarex.Desktop.ViewModels;

public sealed record UndoEntry(
    string Description,
    Func<Task> Undo,
    Func<Task> Redo);
