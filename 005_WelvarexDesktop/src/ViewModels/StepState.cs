/*
 * Progress of one connection-check step; the account wizard picks its icon from it.
 */
namespace Welvarex.Desktop.ViewModels;

public enum StepState
{
    Pending,
    Running,
    Success,
    Failed,
}
