/*
 * How tasks are laid out: list, board or calendar; List is the default.
 */
namespace Welvarex.Desktop.ViewModels;

public enum TaskLayout { List, Board, Calendar }
