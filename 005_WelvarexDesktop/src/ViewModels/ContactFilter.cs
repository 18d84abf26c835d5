/*
 * Which contacts are listed; All is zero and so the default.
 */
namespace Welvarex.Desktop.ViewModels;

public enum ContactFilter
{
    All,
    Favorites,
    Recent,
    Group,
}
