/*
 * Password recovery stages in order: Identify, Verify, then Done.
 */
namespace Welvarex.Desktop.ViewModels;

public enum RecoveryStep
{
    Identify,
    Verify,
    Done,
}
