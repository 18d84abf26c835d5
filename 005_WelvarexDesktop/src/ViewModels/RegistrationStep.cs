/*
 * Registration stages in order: Loading, Details, then Payment; Loading is the default.
 */
namespace Welvarex.Desktop.ViewModels;

public enum RegistrationStep
{
    Loading,
    Details,
    Payment,
}
