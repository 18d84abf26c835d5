/*
 * Visual styles for productivity-view controls: Primary, Secondary, Ghost, Danger and Icon.
 * Primary is zero, so default(KitStyle) is Primary.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views.Productivity;

public enum KitStyle { Primary, Secondary, Ghost, Danger, Icon }
