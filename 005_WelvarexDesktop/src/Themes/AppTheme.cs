/*
 * The two colour themes; Dark is zero and so the default.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Welvarex.Desktop.Themes;

public enum AppTheme { Dark, Light }
