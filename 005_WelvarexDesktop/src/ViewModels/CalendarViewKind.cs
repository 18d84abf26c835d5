/*
 * Calendar display modes; Month is zero and so the default.
 */
namespace Welvarex.Desktop.ViewModels;

public enum CalendarViewKind
{
    Month,
    Week,
    Day,
    Agenda,
}
