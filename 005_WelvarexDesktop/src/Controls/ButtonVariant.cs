/*
 * Visual button variants; Primary is an alias of Accent, so the two compare equal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Controls;

public enum ButtonVariant { Flat, Outline, Accent, Success, Danger, Primary = Accent }
