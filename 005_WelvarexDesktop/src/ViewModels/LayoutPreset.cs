/*
 * Named layout presets; Default is zero and so the default value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Welvarex.Desktop.ViewModels;

public enum LayoutPreset
{
    Default,
    Compact,
    Reading,
    Focus,
}
