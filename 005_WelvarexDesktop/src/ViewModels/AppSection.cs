/*
 * Top-level app sections; Mail is first, so it is the default value.
 */
namespace Welvarex.Desktop.ViewModels;

public enum AppSection
{
    Mail,
    Contacts,
    Calendar,
    Tasks,
    Notes,
    Search,
}
