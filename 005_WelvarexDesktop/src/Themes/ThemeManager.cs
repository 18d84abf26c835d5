/*
 * Switches the app theme by picking the matching palette and recoloring Palette's shared brushes.
 * When an application exists, it also sets the Avalonia theme variant and the accent resources,
 * then raises ThemeChanged.
 */
using System;
using Avalonia.Styling;

namespace Welvarex.Desktop.Themes;

public sealed class ThemeManager
{
    public AppTheme Current { get; private set; }
    public event EventHandler<AppTheme>? ThemeChanged;

    public void Apply(AppTheme theme)
    {
        Current = theme;
        var p = theme == AppTheme.Dark ? PaletteDefinition.Dark : PaletteDefinition.Light;
        Palette.Apply(p);

        var app = Avalonia.Application.Current;
        // Skipped when no Application is running, but the palette brushes have still been updated.
        if (app is not null)
        {
            app.RequestedThemeVariant = theme == AppTheme.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
            app.Resources["SystemAccentColor"] = p.Accent;
            app.Resources["SystemAccentColorLight1"] = p.AccentHover;
            app.Resources["SystemAccentColorDark1"] = p.AccentPressed;
        }

        ThemeChanged?.Invoke(this, theme);
    }

    public void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    /// <summary>
    /// Matching ignores case, so "light" yields Light; text that fails to parse falls back to Dark.
    /// </summary>
    public static AppTheme Parse(string value) =>
        Enum.TryParse<AppTheme>(value, ignoreCase: true, out var theme) ? theme : AppTheme.Dark;
}
