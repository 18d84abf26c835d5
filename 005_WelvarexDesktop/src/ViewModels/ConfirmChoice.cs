/*
 * Result of IDialogService.ConfirmSaveAsync: save, discard or cancel the action.
 */
namespace Welvarex.Desktop.ViewModels;

public enum ConfirmChoice
{
    Save,
    Discard,
    Cancel,
}
