/*
 * Holds the default accent colour as a hex colour string.
 */
namespace Welvarex.Desktop.ViewModels;

internal static class AccentColors
{
    public const string Default = "#65B5A6";
}
